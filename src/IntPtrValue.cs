using System;

/// <summary>
/// Holds a native-width signed integer. Numbers are widened to long before the IntPtr is built; on
/// a 32-bit process a value beyond 32 bits throws OverflowException.
/// </summary>
internal sealed class IntPtrValue : TypedValue
{
    private IntPtr _pointer;

    public IntPtr GetPointerValue()
    {
        return _pointer;
    }

    public void SetPointer(IntPtr value)
    {
        _pointer = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetPointerValue();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Anything else goes through Convert.ToInt64, so a ulong above long.MaxValue throws
        // OverflowException instead of wrapping.
        SetPointer(objSource is IntPtr ? (IntPtr) objSource : new IntPtr(Convert.ToInt64(objSource)));
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.IntPtr;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new IntPtrValue();
        cloneParameter.SetPointer(_pointer);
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
                SetPointer(new IntPtr((long) System.Convert.ToByte(((BoolItem) other).GetBool())));
                break;
            case ValueKind.Bool:
                SetPointer(new IntPtr((long) ((BoolValue) other).GetNumber()));
                break;
            case ValueKind.Byte:
                SetPointer(new IntPtr((long) ((ByteValue) other).GetByte()));
                break;
            case ValueKind.Char:
                SetPointer(new IntPtr((long) ((CharValue) other).GetCharacter()));
                break;
            case ValueKind.CharItem:
                SetPointer(new IntPtr((long) ((CharItem) other).GetChar()));
                break;
            case ValueKind.Int16:
                SetPointer(new IntPtr((long) ((Int16Value) other).GetInt16()));
                break;
            case ValueKind.Int32:
                SetPointer(new IntPtr((long) ((Int32Value) other).GetInt32()));
                break;
            case ValueKind.Int64:
                SetPointer(new IntPtr(((Int64Value) other).GetLongValue()));
                break;
            case ValueKind.UInt:
                SetPointer(new IntPtr((long) ((UIntValue) other).GetNumber()));
                break;
            case ValueKind.Double2:
                SetPointer(new IntPtr((long) ((SByteValue) other).GetSByte()));
                break;
            case ValueKind.Single:
                // The fraction is dropped toward zero before the pointer is built.
                SetPointer(new IntPtr((long) ((SingleValue) other).GetSingle()));
                break;
            case ValueKind.Double:
                SetPointer(new IntPtr((long) ((DoubleValue) other).GetDouble()));
                break;
            case ValueKind.IntPtr:
                // The pointer is copied as it is, with no width check.
                SetPointer(((IntPtrValue) other).GetPointerValue());
                break;
            case ValueKind.NativeUInt:
                // Going through ulong then long keeps the bits, so magnitudes above long.MaxValue
                // become negative numbers.
                SetPointer(new IntPtr((long) (ulong) ((NativeUIntValue) other).GetMagnitude()));
                break;
            case ValueKind.Enum:
                // Convert throws OverflowException on an enum value above long.MaxValue.
                SetPointer(new IntPtr(System.Convert.ToInt64(((EnumValue) other).GetEnumValue())));
                break;
            case ValueKind.Object:
                SetPointer(new IntPtr(System.Convert.ToInt64(((ObjectValue) other).GetObject())));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
