using System;

/// <summary>
/// Holds a 32-bit signed number; the stack's int entries. Numeric conversions are unchecked casts,
/// so wide values keep their low bits; Enum and Object values go through Convert, which throws on
/// out-of-range values.
/// </summary>
internal sealed class Int32Value : TypedValue
{
    private int _number;

    public int GetInt32()
    {
        return _number;
    }

    public void SetInt32(int value)
    {
        _number = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetInt32();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Explicit casts are unchecked, so a wider number keeps its low bits; any other type goes
        // through Convert.
        if (objSource is short)
        {
            // A short widens without loss; the casts below are the ones that can drop high bits.
            SetInt32((int) (short) objSource);
        }
        else if (objSource is uint)
        {
            // The 32 bits are kept and read as signed, so 4294967295u gives -1.
            SetInt32((int) (uint) objSource);
        }
        else if (objSource is long)
        {
            // Only the low 32 bits survive, so 0x1_0000_0005L gives 5.
            SetInt32((int) (long) objSource);
        }
        else if (objSource is ulong)
        {
            SetInt32((int) (ulong) objSource);
        }
        else if (objSource is float)
        {
            // The fraction is dropped toward zero: 2.9f gives 2 and -2.9f gives -2.
            SetInt32((int) (float) objSource);
        }
        else if (objSource is double)
        {
            SetInt32((int) (double) objSource);
        }
        else
        {
            // An int, byte, char or ushort arrives here too; Convert throws OverflowException when
            // the value does not fit.
            SetInt32(Convert.ToInt32(objSource));
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Int32;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new Int32Value();
        cloneParameter.SetInt32(_number);
        cloneParameter.SetValueType(GetValueType());
        return cloneParameter;
    }

    /// <summary>
    /// The value type is copied before the kind switch, so an unsupported kind throws after it has
    /// been overwritten.
    /// </summary>
    public override TypedValue CopyFrom(TypedValue other)
    {
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.BoolItem:
                // Convert.ToByte turns true into 1 and false into 0.
                SetInt32((int) System.Convert.ToByte(((BoolItem) other).GetBool()));
                break;
            case ValueKind.Bool:
                SetInt32((int) ((BoolValue) other).GetNumber());
                break;
            case ValueKind.Byte:
                SetInt32((int) ((ByteValue) other).GetByte());
                break;
            case ValueKind.Char:
                SetInt32((int) ((CharValue) other).GetCharacter());
                break;
            case ValueKind.CharItem:
                SetInt32((int) ((CharItem) other).GetChar());
                break;
            case ValueKind.Int16:
                SetInt32((int) ((Int16Value) other).GetInt16());
                break;
            case ValueKind.Int32:
                SetInt32(((Int32Value) other).GetInt32());
                break;
            case ValueKind.Int64:
                SetInt32((int) ((Int64Value) other).GetLongValue());
                break;
            case ValueKind.UInt:
                SetInt32((int) ((UIntValue) other).GetNumber());
                break;
            case ValueKind.Double2:
                SetInt32((int) ((SByteValue) other).GetSByte());
                break;
            case ValueKind.Single:
                SetInt32((int) ((SingleValue) other).GetSingle());
                break;
            case ValueKind.Double:
                SetInt32((int) ((DoubleValue) other).GetDouble());
                break;
            case ValueKind.IntPtr:
                // The long step means only the low 32 bits are kept, with no overflow check.
                SetInt32((int) (long) ((IntPtrValue) other).GetPointerValue());
                break;
            case ValueKind.NativeUInt:
                // A magnitude above int range keeps its low 32 bits and may come out negative.
                SetInt32((int) (ulong) ((NativeUIntValue) other).GetMagnitude());
                break;
            case ValueKind.Enum:
                SetInt32(System.Convert.ToInt32(((EnumValue) other).GetEnumValue()));
                break;
            case ValueKind.Object:
                SetInt32(System.Convert.ToInt32(((ObjectValue) other).GetObject()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
