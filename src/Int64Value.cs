using System;

/// <summary>
/// Holds a 64-bit signed number; the stack's long entries. Numeric conversions are unchecked casts,
/// so wide values keep their low bits; Enum and Object values go through Convert, which throws on
/// out-of-range values.
/// </summary>
internal sealed class Int64Value : TypedValue
{
    private long _number;

    public long GetLongValue()
    {
        return _number;
    }

    public void SetLongValue(long value)
    {
        _number = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        // A holder made for ulong hands its bits back as ulong.
        if (GetValueType() == typeof(ulong))
        {
            return (ulong) GetLongValue();
        }

        return GetLongValue();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Explicit casts are unchecked, so a wider number keeps its low bits; any other type goes
        // through Convert.
        if (objSource is short)
        {
            SetLongValue((long) (short) objSource);
        }
        else if (objSource is int)
        {
            SetLongValue((long) (int) objSource);
        }
        else if (objSource is uint)
        {
            SetLongValue((long) (uint) objSource);
        }
        else if (objSource is ulong)
        {
            SetLongValue((long) (ulong) objSource);
        }
        else if (objSource is float)
        {
            SetLongValue((long) (float) objSource);
        }
        else if (objSource is double)
        {
            SetLongValue((long) (double) objSource);
        }
        else
        {
            SetLongValue(Convert.ToInt64(objSource));
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Int64;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new Int64Value();
        cloneParameter.SetLongValue(_number);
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
                SetLongValue((long) System.Convert.ToByte(((BoolItem) other).GetBool()));
                break;
            case ValueKind.Bool:
                SetLongValue((long) ((BoolValue) other).GetNumber());
                break;
            case ValueKind.Byte:
                SetLongValue((long) ((ByteValue) other).GetByte());
                break;
            case ValueKind.Char:
                SetLongValue((long) ((CharValue) other).GetCharacter());
                break;
            case ValueKind.CharItem:
                SetLongValue((long) ((CharItem) other).GetChar());
                break;
            case ValueKind.Int16:
                SetLongValue((long) ((Int16Value) other).GetInt16());
                break;
            case ValueKind.Int32:
                SetLongValue((long) ((Int32Value) other).GetInt32());
                break;
            case ValueKind.Int64:
                SetLongValue(((Int64Value) other).GetLongValue());
                break;
            case ValueKind.UInt:
                SetLongValue((long) ((UIntValue) other).GetNumber());
                break;
            case ValueKind.Double2:
                SetLongValue((long) ((SByteValue) other).GetSByte());
                break;
            case ValueKind.Single:
                SetLongValue((long) ((SingleValue) other).GetSingle());
                break;
            case ValueKind.Double:
                SetLongValue((long) ((DoubleValue) other).GetDouble());
                break;
            case ValueKind.IntPtr:
                SetLongValue((long) ((IntPtrValue) other).GetPointerValue());
                break;
            case ValueKind.NativeUInt:
                SetLongValue((long) (ulong) ((NativeUIntValue) other).GetMagnitude());
                break;
            case ValueKind.Enum:
                SetLongValue(System.Convert.ToInt64(((EnumValue) other).GetEnumValue()));
                break;
            case ValueKind.Object:
                SetLongValue(System.Convert.ToInt64(((ObjectValue) other).GetObject()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
