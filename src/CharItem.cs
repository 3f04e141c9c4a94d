using System;

/// <summary>
/// Holds a char operand, such as the index of an argument slot. Numeric conversions are unchecked
/// casts, so wide values keep their low bits; Enum and Object values go through Convert, which
/// throws on out-of-range values.
/// </summary>
internal sealed class CharItem : TypedValue
{
    private char _character;

    public char GetChar()
    {
        return _character;
    }

    public void SetChar(char value)
    {
        _character = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetChar();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Explicit casts are unchecked, so a wider number keeps its low bits; any other type goes
        // through Convert.
        if (objSource is short)
        {
            SetChar((char) (short) objSource);
        }
        else if (objSource is int)
        {
            // Only the low 16 bits survive: -1 becomes U+FFFF, and 70000 becomes 4464 (70000 -
            // 65536).
            SetChar((char) (int) objSource);
        }
        else if (objSource is uint)
        {
            SetChar((char) (uint) objSource);
        }
        else if (objSource is long)
        {
            SetChar((char) (long) objSource);
        }
        else if (objSource is ulong)
        {
            SetChar((char) (ulong) objSource);
        }
        else if (objSource is float)
        {
            // Fractions truncate toward zero.
            SetChar((char) (float) objSource);
        }
        else if (objSource is double)
        {
            SetChar((char) (double) objSource);
        }
        else
        {
            // Convert.ToChar throws InvalidCastException for a bool and needs a string of exactly
            // one character. A negative sbyte throws OverflowException.
            SetChar(Convert.ToChar(objSource));
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.CharItem;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new CharItem();
        cloneParameter.SetChar(_character);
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
                // Going through ToByte first turns the bool into 0 or 1, since Convert.ToChar
                // rejects bools.
                SetChar((char) System.Convert.ToByte(((BoolItem) other).GetBool()));
                break;
            case ValueKind.Bool:
                SetChar((char) ((BoolValue) other).GetNumber());
                break;
            case ValueKind.Byte:
                SetChar((char) ((ByteValue) other).GetByte());
                break;
            case ValueKind.Char:
                SetChar(((CharValue) other).GetCharacter());
                break;
            case ValueKind.CharItem:
                SetChar(((CharItem) other).GetChar());
                break;
            case ValueKind.Int16:
                SetChar((char) ((Int16Value) other).GetInt16());
                break;
            case ValueKind.Int32:
                SetChar((char) ((Int32Value) other).GetInt32());
                break;
            case ValueKind.Int64:
                SetChar((char) ((Int64Value) other).GetLongValue());
                break;
            case ValueKind.UInt:
                SetChar((char) ((UIntValue) other).GetNumber());
                break;
            case ValueKind.Double2:
                // A negative SByteValue wraps: -1 gives U+FFFF.
                SetChar((char) ((SByteValue) other).GetSByte());
                break;
            case ValueKind.Single:
                SetChar((char) ((SingleValue) other).GetSingle());
                break;
            case ValueKind.Double:
                SetChar((char) ((DoubleValue) other).GetDouble());
                break;
            case ValueKind.IntPtr:
                SetChar((char) (long) ((IntPtrValue) other).GetPointerValue());
                break;
            case ValueKind.NativeUInt:
                SetChar((char) (ulong) ((NativeUIntValue) other).GetMagnitude());
                break;
            case ValueKind.Enum:
                SetChar(System.Convert.ToChar(((EnumValue) other).GetEnumValue()));
                break;
            case ValueKind.Object:
                // Convert.ToChar throws InvalidCastException for a bool, float, double or decimal
                // held here.
                SetChar(System.Convert.ToChar(((ObjectValue) other).GetObject()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
