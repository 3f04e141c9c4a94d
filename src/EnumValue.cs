using System;

/// <summary>
/// Holds a value of an enum type. A number becomes a member of the holder's value type, so that
/// type must be an enum before one is converted.
/// </summary>
internal sealed class EnumValue : TypedValue
{
    private Enum _value;

    public Enum GetEnumValue()
    {
        return _value;
    }

    public void SetEnumValue(Enum value)
    {
        _value = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetEnumValue();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        SetEnumValue((Enum) Enum.ToObject(GetValueType() ?? objSource.GetType(), objSource));
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Enum;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new EnumValue();
        cloneParameter.SetEnumValue(_value);
        cloneParameter.SetValueType(GetValueType());
        return cloneParameter;
    }

    /// <summary>
    /// The value type is copied before the kind switch, so an unsupported kind throws after it has
    /// been overwritten.
    /// </summary>
    public override TypedValue CopyFrom(TypedValue other)
    {
        // Numbers convert to the enum type the holder had before the copy.
        var enumType = GetValueType();
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.BoolItem:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) System.Convert.ToByte(((BoolItem) other).GetBool())));
                break;
            case ValueKind.Bool:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) ((BoolValue) other).GetNumber()));
                break;
            case ValueKind.Byte:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) ((ByteValue) other).GetByte()));
                break;
            case ValueKind.Char:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) ((CharValue) other).GetCharacter()));
                break;
            case ValueKind.CharItem:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) ((CharItem) other).GetChar()));
                break;
            case ValueKind.Int16:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) ((Int16Value) other).GetInt16()));
                break;
            case ValueKind.Int32:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) ((Int32Value) other).GetInt32()));
                break;
            case ValueKind.Int64:
                SetEnumValue((Enum) Enum.ToObject(enumType, ((Int64Value) other).GetLongValue()));
                break;
            case ValueKind.UInt:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) ((UIntValue) other).GetNumber()));
                break;
            case ValueKind.Double2:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) ((SByteValue) other).GetSByte()));
                break;
            case ValueKind.Single:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) ((SingleValue) other).GetSingle()));
                break;
            case ValueKind.Double:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) ((DoubleValue) other).GetDouble()));
                break;
            case ValueKind.IntPtr:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) ((IntPtrValue) other).GetPointerValue()));
                break;
            case ValueKind.NativeUInt:
                SetEnumValue((Enum) Enum.ToObject(enumType, (long) (ulong) ((NativeUIntValue) other).GetMagnitude()));
                break;
            case ValueKind.Enum:
                SetEnumValue(((EnumValue) other).GetEnumValue());
                break;
            case ValueKind.Object:
                SetEnumValue((Enum) Enum.ToObject(enumType, ((ObjectValue) other).GetObject()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
