using System;

/// <summary>
/// Holds a 32-bit floating-point number. Numeric conversions are unchecked casts, so wide values
/// keep their low bits; Enum and Object values go through Convert, which throws on out-of-range
/// values.
/// </summary>
internal sealed class SingleValue : TypedValue
{
    private float _number;

    public float GetSingle()
    {
        return _number;
    }

    public void SetSingle(float value)
    {
        _number = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetSingle();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Explicit casts are unchecked, so a wider number keeps its low bits; any other type goes
        // through Convert.
        if (objSource is short)
        {
            SetSingle((float) (short) objSource);
        }
        else if (objSource is int)
        {
            // An int above 2^24 may round, so 16777217 becomes 16777216.
            SetSingle((float) (int) objSource);
        }
        else if (objSource is uint)
        {
            SetSingle((float) (uint) objSource);
        }
        else if (objSource is long)
        {
            // Large longs round to the nearest float rather than keeping low bits.
            SetSingle((float) (long) objSource);
        }
        else if (objSource is ulong)
        {
            SetSingle((float) (ulong) objSource);
        }
        else if (objSource is double)
        {
            // A double outside float range becomes infinity; others round to the nearest float.
            SetSingle((float) (double) objSource);
        }
        else
        {
            // A float, byte, char or ushort arrives here and converts through Convert.
            SetSingle(Convert.ToSingle(objSource));
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Single;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new SingleValue();
        cloneParameter.SetSingle(_number);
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
                // True becomes 1 and false becomes 0.
                SetSingle((float) System.Convert.ToByte(((BoolItem) other).GetBool()));
                break;
            case ValueKind.Bool:
                SetSingle((float) ((BoolValue) other).GetNumber());
                break;
            case ValueKind.Byte:
                SetSingle((float) ((ByteValue) other).GetByte());
                break;
            case ValueKind.Char:
                SetSingle((float) ((CharValue) other).GetCharacter());
                break;
            case ValueKind.CharItem:
                SetSingle((float) ((CharItem) other).GetChar());
                break;
            case ValueKind.Int16:
                SetSingle((float) ((Int16Value) other).GetInt16());
                break;
            case ValueKind.Int32:
                SetSingle((float) ((Int32Value) other).GetInt32());
                break;
            case ValueKind.Int64:
                // Rounds to the nearest float, so 16777217 gives 16777216.
                SetSingle((float) ((Int64Value) other).GetLongValue());
                break;
            case ValueKind.UInt:
                SetSingle((float) ((UIntValue) other).GetNumber());
                break;
            case ValueKind.Double2:
                SetSingle((float) ((SByteValue) other).GetSByte());
                break;
            case ValueKind.Single:
                SetSingle(((SingleValue) other).GetSingle());
                break;
            case ValueKind.Double:
                SetSingle((float) ((DoubleValue) other).GetDouble());
                break;
            case ValueKind.IntPtr:
                // The pointer's value is taken as a signed number and rounded to float.
                SetSingle((float) (long) ((IntPtrValue) other).GetPointerValue());
                break;
            case ValueKind.NativeUInt:
                SetSingle((float) (ulong) ((NativeUIntValue) other).GetMagnitude());
                break;
            case ValueKind.Enum:
                SetSingle(System.Convert.ToSingle(((EnumValue) other).GetEnumValue()));
                break;
            case ValueKind.Object:
                SetSingle(System.Convert.ToSingle(((ObjectValue) other).GetObject()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
