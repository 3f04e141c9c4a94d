using System;

/// <summary>
/// Holds an 8-bit unsigned number. Numeric conversions are unchecked casts, so wide values keep
/// their low bits; Enum and Object values go through Convert, which throws on out-of-range values.
/// </summary>
internal sealed class ByteValue : TypedValue
{
    private byte _number;

    public byte GetByte()
    {
        return _number;
    }

    public void SetByte(byte value)
    {
        _number = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetByte();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Explicit casts are unchecked, so a wider number keeps its low bits; any other type goes
        // through Convert.
        if (objSource is short)
        {
            SetByte((byte) (short) objSource);
        }
        else if (objSource is int)
        {
            // Only the low 8 bits survive: 300 gives 44 and -1 gives 255.
            SetByte((byte) (int) objSource);
        }
        else if (objSource is uint)
        {
            SetByte((byte) (uint) objSource);
        }
        else if (objSource is long)
        {
            SetByte((byte) (long) objSource);
        }
        else if (objSource is ulong)
        {
            SetByte((byte) (ulong) objSource);
        }
        else if (objSource is float)
        {
            // Fractions truncate toward zero, so 2.7 gives 2, while Convert.ToByte would round.
            SetByte((byte) (float) objSource);
        }
        else if (objSource is double)
        {
            SetByte((byte) (double) objSource);
        }
        else
        {
            // Other types are range-checked here. An sbyte of -1 or a char above 255 throws
            // OverflowException, a bool gives 1 or 0, and a string must hold a decimal number.
            SetByte(Convert.ToByte(objSource));
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Byte;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new ByteValue();
        cloneParameter.SetByte(_number);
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
                // Convert.ToByte of a bool is 1 or 0.
                SetByte(System.Convert.ToByte(((BoolItem) other).GetBool()));
                break;
            case ValueKind.Bool:
                SetByte((byte) ((BoolValue) other).GetNumber());
                break;
            case ValueKind.Byte:
                SetByte(((ByteValue) other).GetByte());
                break;
            case ValueKind.Char:
                SetByte((byte) ((CharValue) other).GetCharacter());
                break;
            case ValueKind.CharItem:
                SetByte((byte) ((CharItem) other).GetChar());
                break;
            case ValueKind.Int16:
                SetByte((byte) ((Int16Value) other).GetInt16());
                break;
            case ValueKind.Int32:
                SetByte((byte) ((Int32Value) other).GetInt32());
                break;
            case ValueKind.Int64:
                SetByte((byte) ((Int64Value) other).GetLongValue());
                break;
            case ValueKind.UInt:
                SetByte((byte) ((UIntValue) other).GetNumber());
                break;
            case ValueKind.Double2:
                // An SByteValue of -1 gives 255 here, while SetValue throws on the same sbyte.
                SetByte((byte) ((SByteValue) other).GetSByte());
                break;
            case ValueKind.Single:
                SetByte((byte) ((SingleValue) other).GetSingle());
                break;
            case ValueKind.Double:
                SetByte((byte) ((DoubleValue) other).GetDouble());
                break;
            case ValueKind.IntPtr:
                SetByte((byte) (long) ((IntPtrValue) other).GetPointerValue());
                break;
            case ValueKind.NativeUInt:
                SetByte((byte) (ulong) ((NativeUIntValue) other).GetMagnitude());
                break;
            case ValueKind.Enum:
                // These two throw OverflowException outside 0 to 255, unlike the casts above.
                SetByte(System.Convert.ToByte(((EnumValue) other).GetEnumValue()));
                break;
            case ValueKind.Object:
                SetByte(System.Convert.ToByte(((ObjectValue) other).GetObject()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
