using System.IO;

/// <summary>
/// The instruction bytes of one run, read from the position the evaluator moves to.
/// </summary>
internal sealed class ByteStreamReader : MemoryStream
{
    public ByteStreamReader(byte[] payload)
        : base(payload, false)
    {
    }

    public uint GetPosition()
    {
        return (uint) Position;
    }

    public void SetPosition(uint value)
    {
        Position = value;
    }
}
