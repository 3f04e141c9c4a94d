using System;

/// <summary>
/// Holds a 16-bit signed number. Numeric conversions are unchecked casts, so wide values keep their
/// low bits; Enum and Object values go through Convert, which throws on out-of-range values.
/// </summary>
internal sealed class Int16Value : TypedValue
{
    private short _number;

    public short GetInt16()
    {
        return _number;
    }

    public void SetInt16(short value)
    {
        _number = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetInt16();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Explicit casts are unchecked, so a wider number keeps its low bits; any other type goes
        // through Convert.
        if (objSource is int)
        {
            SetInt16((short) (int) objSource);
        }
        else if (objSource is uint)
        {
            SetInt16((short) (uint) objSource);
        }
        else if (objSource is long)
        {
            SetInt16((short) (long) objSource);
        }
        else if (objSource is ulong)
        {
            SetInt16((short) (ulong) objSource);
        }
        else if (objSource is float)
        {
            SetInt16((short) (float) objSource);
        }
        else if (objSource is double)
        {
            SetInt16((short) (double) objSource);
        }
        else
        {
            SetInt16(Convert.ToInt16(objSource));
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Int16;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new Int16Value();
        cloneParameter.SetInt16(_number);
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
                SetInt16((short) System.Convert.ToByte(((BoolItem) other).GetBool()));
                break;
            case ValueKind.Bool:
                SetInt16((short) ((BoolValue) other).GetNumber());
                break;
            case ValueKind.Byte:
                SetInt16((short) ((ByteValue) other).GetByte());
                break;
            case ValueKind.Char:
                SetInt16((short) ((CharValue) other).GetCharacter());
                break;
            case ValueKind.CharItem:
                SetInt16((short) ((CharItem) other).GetChar());
                break;
            case ValueKind.Int16:
                SetInt16(((Int16Value) other).GetInt16());
                break;
            case ValueKind.Int32:
                SetInt16((short) ((Int32Value) other).GetInt32());
                break;
            case ValueKind.Int64:
                SetInt16((short) ((Int64Value) other).GetLongValue());
                break;
            case ValueKind.UInt:
                SetInt16((short) ((UIntValue) other).GetNumber());
                break;
            case ValueKind.Double2:
                SetInt16((short) ((SByteValue) other).GetSByte());
                break;
            case ValueKind.Single:
                SetInt16((short) ((SingleValue) other).GetSingle());
                break;
            case ValueKind.Double:
                SetInt16((short) ((DoubleValue) other).GetDouble());
                break;
            case ValueKind.IntPtr:
                SetInt16((short) (long) ((IntPtrValue) other).GetPointerValue());
                break;
            case ValueKind.NativeUInt:
                SetInt16((short) (ulong) ((NativeUIntValue) other).GetMagnitude());
                break;
            case ValueKind.Enum:
                SetInt16(System.Convert.ToInt16(((EnumValue) other).GetEnumValue()));
                break;
            case ValueKind.Object:
                SetInt16(System.Convert.ToInt16(((ObjectValue) other).GetObject()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
