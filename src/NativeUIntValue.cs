/*
 * Holds a native-sized unsigned integer as a typed value. Clone copies it together with its value
 * type, and CopyFrom converts values of other kinds into it, choosing the conversion from the
 * source's GetKind result.
 */
using System;

internal sealed class NativeUIntValue : TypedValue
{
    private UIntPtr _magnitude;

    public UIntPtr GetMagnitude()
    {
        return _magnitude;
    }

    public void SetMagnitude(UIntPtr value)
    {
        _magnitude = value;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new NativeUIntValue();
        cloneParameter.SetMagnitude(_magnitude);
        cloneParameter.SetValueType(GetValueType());
        return cloneParameter;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetMagnitude();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // This is an unboxing cast, so only a boxed UIntPtr is accepted; a boxed uint or ulong
        // throws InvalidCastException.
        SetMagnitude((UIntPtr) objSource);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.NativeUInt;
    }

    public override TypedValue CopyFrom(TypedValue other)
    {
        // The value type is set before the switch, so an unsupported kind throws
        // ArgumentOutOfRangeException after the value type has already changed.
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.NativeUInt:
                SetMagnitude(((NativeUIntValue) other).GetMagnitude());
                break;
            case ValueKind.Byte:
                SetMagnitude((UIntPtr) (uint) ((ByteValue) other).GetByte());
                break;
            case ValueKind.Int32:
                // Going through ulong sign-extends negatives: Int32 -1 becomes 0xFFFFFFFFFFFFFFFF
                // before the UIntPtr conversion.
                SetMagnitude((UIntPtr) (ulong) ((Int32Value) other).GetInt32());
                break;
            case ValueKind.CharItem:
                SetMagnitude((UIntPtr) (uint) ((CharItem) other).GetChar());
                break;
            case ValueKind.UInt:
                SetMagnitude((UIntPtr) ((UIntValue) other).GetNumber());
                break;
            case ValueKind.Int64:
                SetMagnitude((UIntPtr) (ulong) ((Int64Value) other).GetLongValue());
                break;
            case ValueKind.Single:
                SetMagnitude((UIntPtr) ((SingleValue) other).GetSingle());
                break;
            case ValueKind.Object:
                // This is also an unboxing cast, so the stored object must be a boxed UIntPtr.
                SetMagnitude((UIntPtr) ((ObjectValue) other).GetObject());
                break;
            case ValueKind.Bool:
                SetMagnitude((UIntPtr) (ulong) ((BoolValue) other).GetNumber());
                break;
            case ValueKind.Double:
                // The double is truncated toward zero first, so 7.9 becomes 7.
                SetMagnitude((UIntPtr) (ulong) ((DoubleValue) other).GetDouble());
                break;
            case ValueKind.Enum:
                // Convert.ToUInt64 throws OverflowException when the enum's underlying value is
                // negative.
                SetMagnitude(new UIntPtr(Convert.ToUInt64(((EnumValue) other).GetEnumValue())));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
