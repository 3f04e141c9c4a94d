using System.IO;

/// <summary>
/// Reads instruction codes and operands, little-endian, from a ByteStreamReader.
/// </summary>
internal sealed class ExecutionEngine : BinaryReader
{
    public ExecutionEngine(ByteStreamReader stream)
        : base(stream)
    {
    }

    public ByteStreamReader GetStream()
    {
        return (ByteStreamReader) BaseStream;
    }

    public uint ReadUIntValue()
    {
        return ReadUInt32();
    }

    public int ReadIntValue()
    {
        return ReadInt32();
    }

    public long ReadLongValue()
    {
        return ReadInt64();
    }

    public double ReadDoubleValue()
    {
        return ReadDouble();
    }

    /// <summary>
    /// A char operand is two bytes, whatever its value.
    /// </summary>
    public char ReadCharValue()
    {
        return (char) ReadUInt16();
    }

    public sbyte ReadSByteValue()
    {
        return ReadSByte();
    }

    public bool ReadBoolValue()
    {
        return ReadBoolean();
    }

    public byte ReadByteValue()
    {
        return ReadByte();
    }
}
