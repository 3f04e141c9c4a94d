using System.Collections.Generic;

/// <summary>
/// Stand-in for a device: the adapter hardware with the vehicle unit behind it, which is not
/// rebuilt here. It plays back a script of the byte blocks the device sends, in order: the next
/// block is released when the device is read from after it was last written to, so one block
/// answers one write and may hold several messages. Every write is recorded, and so is the
/// timeout of the last read.
/// </summary>
public class AdapterDevice
{
    public readonly List<byte[]> Written = new List<byte[]>();
    public int PortNumber;
    public bool Dtr;
    public int ReadTimeout;

    private readonly Queue<byte[]> _script;
    private readonly Queue<byte> _released = new Queue<byte>();
    private bool _writtenSinceRead;

    public AdapterDevice(params byte[][] blocks)
    {
        _script = new Queue<byte[]>(blocks);
    }

    public void Open(int portNumber)
    {
        PortNumber = portNumber;
    }

    public void Write(byte[] data, int timeout)
    {
        Written.Add((byte[])data.Clone());
        _writtenSinceRead = true;
    }

    /// <summary>
    /// The next released byte, or -1 at once when none is left.
    /// </summary>
    public int ReadByte(int timeout)
    {
        ReadTimeout = timeout;
        if (_writtenSinceRead && _script.Count > 0)
        {
            foreach (var value in _script.Dequeue())
            {
                _released.Enqueue(value);
            }
        }
        _writtenSinceRead = false;
        return _released.Count > 0 ? _released.Dequeue() : -1;
    }

    public void Purge()
    {
        _released.Clear();
    }

    public void SetDtr(bool enabled)
    {
        Dtr = enabled;
    }
}
