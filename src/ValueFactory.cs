using System;

internal static class ValueFactory
{
    /// <summary>
    /// The holder of the type, or of the value's own type when type is null, with the type
    /// recorded as its value type and the value given through SetValue. A null value leaves the
    /// holder's default; a type with no holder of its own goes in an ObjectValue.
    /// </summary>
    public static TypedValue CreateValue(object value, Type type)
    {
        if (type == null && value != null)
        {
            type = value.GetType();
        }

        TypedValue holder = CreateHolder(type);
        holder.SetValueType(type);
        if (value != null)
        {
            holder.SetValue(value);
        }

        return holder;
    }

    private static TypedValue CreateHolder(Type type)
    {
        if (type == null)
        {
            return new ObjectValue();
        }

        if (type.IsEnum)
        {
            return new EnumValue();
        }

        if (type.IsArray)
        {
            return new ArrayValue();
        }

        if (type == typeof(IntPtr))
        {
            return new IntPtrValue();
        }

        if (type == typeof(UIntPtr))
        {
            return new NativeUIntValue();
        }

        switch (Type.GetTypeCode(type))
        {
            case TypeCode.String:
                return new TextValue();
            case TypeCode.Char:
                return new CharValue();
            case TypeCode.Boolean:
                return new BoolItem();
            case TypeCode.SByte:
                return new SByteValue();
            case TypeCode.Byte:
                return new ByteValue();
            case TypeCode.Int16:
                return new Int16Value();
            case TypeCode.Int32:
                return new Int32Value();
            case TypeCode.UInt32:
                return new UIntValue();
            case TypeCode.Int64:
            case TypeCode.UInt64:
                return new Int64Value();
            case TypeCode.Single:
                return new SingleValue();
            case TypeCode.Double:
                return new DoubleValue();
            default:
                return new ObjectValue();
        }
    }
}
