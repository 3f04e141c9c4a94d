using System;

/// <summary>
/// Holds a bool; a number converts to true when it is not zero.
/// </summary>
internal sealed class BoolItem : TypedValue
{
    private bool _flag;

    public bool GetBool()
    {
        return _flag;
    }

    public void SetBool(bool value)
    {
        _flag = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetBool();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Convert.ToBoolean accepts numbers and the text True or False, but "1" or "0" as text
        // throws FormatException. Null gives false.
        SetBool(Convert.ToBoolean(objSource));
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.BoolItem;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new BoolItem();
        cloneParameter.SetBool(_flag);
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
        // Any non-zero value counts as true, fractions included: a Double of 0.5 gives true, where
        // ByteValue's cast gives 0. NaN also compares unequal to 0 and gives true.
        switch (other.GetKind())
        {
            case ValueKind.BoolItem:
                SetBool(((BoolItem) other).GetBool());
                break;
            case ValueKind.Bool:
                SetBool(((BoolValue) other).GetNumber() != 0);
                break;
            case ValueKind.Byte:
                SetBool(((ByteValue) other).GetByte() != 0);
                break;
            case ValueKind.Char:
                SetBool(((CharValue) other).GetCharacter() != 0);
                break;
            case ValueKind.CharItem:
                SetBool(((CharItem) other).GetChar() != 0);
                break;
            case ValueKind.Int16:
                SetBool(((Int16Value) other).GetInt16() != 0);
                break;
            case ValueKind.Int32:
                SetBool(((Int32Value) other).GetInt32() != 0);
                break;
            case ValueKind.Int64:
                SetBool(((Int64Value) other).GetLongValue() != 0);
                break;
            case ValueKind.UInt:
                SetBool(((UIntValue) other).GetNumber() != 0);
                break;
            case ValueKind.Double2:
                SetBool(((SByteValue) other).GetSByte() != 0);
                break;
            case ValueKind.Single:
                SetBool(((SingleValue) other).GetSingle() != 0);
                break;
            case ValueKind.Double:
                SetBool(((DoubleValue) other).GetDouble() != 0);
                break;
            case ValueKind.IntPtr:
                SetBool((long) ((IntPtrValue) other).GetPointerValue() != 0);
                break;
            case ValueKind.NativeUInt:
                SetBool((ulong) ((NativeUIntValue) other).GetMagnitude() != 0);
                break;
            case ValueKind.Enum:
                SetBool(System.Convert.ToBoolean(((EnumValue) other).GetEnumValue()));
                break;
            case ValueKind.Object:
                // Null gives false, a string must read True or False, and types without a boolean
                // conversion throw.
                SetBool(System.Convert.ToBoolean(((ObjectValue) other).GetObject()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
