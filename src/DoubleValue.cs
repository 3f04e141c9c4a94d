using System;

/// <summary>
/// Holds a double; the stack's floating-point entries. Numeric conversions are unchecked casts, so
/// wide values keep their low bits; Enum and Object values go through Convert, which throws on out-
/// of-range values.
/// </summary>
internal sealed class DoubleValue : TypedValue
{
    private double _number;

    public double GetDouble()
    {
        return _number;
    }

    public void SetDouble(double value)
    {
        _number = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetDouble();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Explicit casts are unchecked, so a wider number keeps its low bits; any other type goes
        // through Convert.
        if (objSource is short)
        {
            SetDouble((double) (short) objSource);
        }
        else if (objSource is int)
        {
            SetDouble((double) (int) objSource);
        }
        else if (objSource is uint)
        {
            SetDouble((double) (uint) objSource);
        }
        else if (objSource is long)
        {
            SetDouble((double) (long) objSource);
        }
        else if (objSource is ulong)
        {
            SetDouble((double) (ulong) objSource);
        }
        else if (objSource is float)
        {
            SetDouble((double) (float) objSource);
        }
        else
        {
            SetDouble(Convert.ToDouble(objSource));
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Double;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new DoubleValue();
        cloneParameter.SetDouble(_number);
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
                SetDouble((double) System.Convert.ToByte(((BoolItem) other).GetBool()));
                break;
            case ValueKind.Bool:
                SetDouble((double) ((BoolValue) other).GetNumber());
                break;
            case ValueKind.Byte:
                SetDouble((double) ((ByteValue) other).GetByte());
                break;
            case ValueKind.Char:
                SetDouble((double) ((CharValue) other).GetCharacter());
                break;
            case ValueKind.CharItem:
                SetDouble((double) ((CharItem) other).GetChar());
                break;
            case ValueKind.Int16:
                SetDouble((double) ((Int16Value) other).GetInt16());
                break;
            case ValueKind.Int32:
                SetDouble((double) ((Int32Value) other).GetInt32());
                break;
            case ValueKind.Int64:
                SetDouble((double) ((Int64Value) other).GetLongValue());
                break;
            case ValueKind.UInt:
                SetDouble((double) ((UIntValue) other).GetNumber());
                break;
            case ValueKind.Double2:
                SetDouble((double) ((SByteValue) other).GetSByte());
                break;
            case ValueKind.Single:
                SetDouble((double) ((SingleValue) other).GetSingle());
                break;
            case ValueKind.Double:
                SetDouble(((DoubleValue) other).GetDouble());
                break;
            case ValueKind.IntPtr:
                SetDouble((double) (long) ((IntPtrValue) other).GetPointerValue());
                break;
            case ValueKind.NativeUInt:
                SetDouble((double) (ulong) ((NativeUIntValue) other).GetMagnitude());
                break;
            case ValueKind.Enum:
                SetDouble(System.Convert.ToDouble(((EnumValue) other).GetEnumValue()));
                break;
            case ValueKind.Object:
                SetDouble(System.Convert.ToDouble(((ObjectValue) other).GetObject()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
