/*
 * Holds a 32-bit unsigned integer as a typed value. SetValue picks a conversion from the boxed
 * runtime type, Clone copies the number with its value type, and CopyFrom converts values of other
 * kinds, choosing the conversion from the source's GetKind result.
 */
using System;

internal sealed class UIntValue : TypedValue
{
    private uint _number;

    public uint GetNumber()
    {
        return _number;
    }

    public void SetNumber(uint value)
    {
        _number = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetNumber();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Signed and floating-point types use explicit casts, which skip Convert's range checks.
        // In an unchecked context, short -1 becomes 4294967295 and double 3.7 becomes 3.
        if (objSource is short)
        {
            SetNumber((uint) (short) objSource);
        }
        else if (objSource is int)
        {
            SetNumber((uint) (int) objSource);
        }
        else if (objSource is long)
        {
            SetNumber((uint) (long) objSource);
        }
        else if (objSource is ulong)
        {
            SetNumber((uint) (ulong) objSource);
        }
        else if (objSource is float)
        {
            SetNumber((uint) (float) objSource);
        }
        else if (objSource is double)
        {
            SetNumber((uint) (double) objSource);
        }
        else
        {
            // Every other type, including boxed uint, byte and strings, goes through
            // Convert.ToUInt32. It parses strings, returns 0 for null, and throws
            // OverflowException for negative or too-large values.
            SetNumber(Convert.ToUInt32(objSource));
        }
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new UIntValue();
        cloneParameter.SetNumber(_number);
        cloneParameter.SetValueType(GetValueType());
        return cloneParameter;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.UInt;
    }

    public override TypedValue CopyFrom(TypedValue other)
    {
        // The value type is copied before the switch, so an unsupported kind throws
        // ArgumentOutOfRangeException with the value type already replaced.
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.BoolItem:
                // Convert.ToByte maps true to 1 and false to 0.
                SetNumber(System.Convert.ToByte(((BoolItem) other).GetBool()));
                break;
            case ValueKind.Byte:
                SetNumber(((ByteValue) other).GetByte());
                break;
            case ValueKind.Int16:
                // Signed sources wrap in an unchecked context, so Int16 -2 gives 4294967294.
                SetNumber((uint) ((Int16Value) other).GetInt16());
                break;
            case ValueKind.Int32:
                SetNumber((uint) ((Int32Value) other).GetInt32());
                break;
            case ValueKind.Double2:
                SetNumber((uint) ((SByteValue) other).GetSByte());
                break;
            case ValueKind.CharItem:
                SetNumber(((CharItem) other).GetChar());
                break;
            case ValueKind.UInt:
                SetNumber(((UIntValue) other).GetNumber());
                break;
            case ValueKind.Int64:
                // In an unchecked context the cast keeps the low 32 bits, so 0x100000005 becomes
                // 5.
                SetNumber((uint) ((Int64Value) other).GetLongValue());
                break;
            case ValueKind.Single:
                SetNumber((uint) ((SingleValue) other).GetSingle());
                break;
            case ValueKind.Enum:
                // Enum and Object sources use Convert.ToUInt32, so negative or out-of-range values
                // throw OverflowException instead of wrapping.
                SetNumber(System.Convert.ToUInt32(((EnumValue) other).GetEnumValue()));
                break;
            case ValueKind.Object:
                SetNumber(System.Convert.ToUInt32(((ObjectValue) other).GetObject()));
                break;
            case ValueKind.IntPtr:
                // The pointer is narrowed to int before the unsigned cast.
                SetNumber((uint) (int) ((IntPtrValue) other).GetPointerValue());
                break;
            case ValueKind.NativeUInt:
                SetNumber((uint) ((NativeUIntValue) other).GetMagnitude());
                break;
            case ValueKind.Bool:
                SetNumber((uint) ((BoolValue) other).GetNumber());
                break;
            case ValueKind.Double:
                SetNumber((uint) ((DoubleValue) other).GetDouble());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
