using System;

/// <summary>
/// Holds an 8-bit signed number. Numeric conversions are unchecked casts, so wide values keep their
/// low bits; Enum and Object values go through Convert, which throws on out-of-range values.
/// </summary>
internal sealed class SByteValue : TypedValue
{
    private sbyte _number;

    public sbyte GetSByte()
    {
        return _number;
    }

    public void SetSByte(sbyte value)
    {
        _number = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetSByte();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Explicit casts are unchecked, so a wider number keeps its low bits; any other type goes
        // through Convert.
        if (objSource is short)
        {
            // Only the low 8 bits are kept, so (short)300 gives 44.
            SetSByte((sbyte) (short) objSource);
        }
        else if (objSource is int)
        {
            SetSByte((sbyte) (int) objSource);
        }
        else if (objSource is uint)
        {
            // Only the low 8 bits are kept, so 200u gives -56.
            SetSByte((sbyte) (uint) objSource);
        }
        else if (objSource is long)
        {
            SetSByte((sbyte) (long) objSource);
        }
        else if (objSource is ulong)
        {
            SetSByte((sbyte) (ulong) objSource);
        }
        else if (objSource is float)
        {
            // The fraction is dropped toward zero, so 2.9f gives 2.
            SetSByte((sbyte) (float) objSource);
        }
        else if (objSource is double)
        {
            SetSByte((sbyte) (double) objSource);
        }
        else
        {
            // A byte, char or ushort reaches Convert, which throws OverflowException above 127,
            // unlike the casts above.
            SetSByte(Convert.ToSByte(objSource));
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Double2;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new SByteValue();
        cloneParameter.SetSByte(_number);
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
                // Convert.ToByte gives 1 for true and 0 for false, both in range.
                SetSByte((sbyte) System.Convert.ToByte(((BoolItem) other).GetBool()));
                break;
            case ValueKind.Bool:
                SetSByte((sbyte) ((BoolValue) other).GetNumber());
                break;
            case ValueKind.Byte:
                // Bytes above 127 wrap, so 255 gives -1.
                SetSByte((sbyte) ((ByteValue) other).GetByte());
                break;
            case ValueKind.Char:
                SetSByte((sbyte) ((CharValue) other).GetCharacter());
                break;
            case ValueKind.CharItem:
                SetSByte((sbyte) ((CharItem) other).GetChar());
                break;
            case ValueKind.Int16:
                SetSByte((sbyte) ((Int16Value) other).GetInt16());
                break;
            case ValueKind.Int32:
                SetSByte((sbyte) ((Int32Value) other).GetInt32());
                break;
            case ValueKind.Int64:
                SetSByte((sbyte) ((Int64Value) other).GetLongValue());
                break;
            case ValueKind.UInt:
                SetSByte((sbyte) ((UIntValue) other).GetNumber());
                break;
            case ValueKind.Double2:
                SetSByte(((SByteValue) other).GetSByte());
                break;
            case ValueKind.Single:
                SetSByte((sbyte) ((SingleValue) other).GetSingle());
                break;
            case ValueKind.Double:
                SetSByte((sbyte) ((DoubleValue) other).GetDouble());
                break;
            case ValueKind.IntPtr:
                SetSByte((sbyte) (long) ((IntPtrValue) other).GetPointerValue());
                break;
            case ValueKind.NativeUInt:
                SetSByte((sbyte) (ulong) ((NativeUIntValue) other).GetMagnitude());
                break;
            case ValueKind.Enum:
                // Unlike the casts, Convert throws OverflowException on an enum value outside -128
                // to 127.
                SetSByte(System.Convert.ToSByte(((EnumValue) other).GetEnumValue()));
                break;
            case ValueKind.Object:
                SetSByte(System.Convert.ToSByte(((ObjectValue) other).GetObject()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
