/*
 * Holds one char as a typed value. GetValue and SetValue box and convert it, Clone copies the char
 * and the value type, and CopyFrom converts a value of another kind into this char, choosing the
 * conversion from the source's GetKind result.
 */
using System;

internal sealed class CharValue : TypedValue
{
    private char _character;

    public char GetCharacter()
    {
        return _character;
    }

    public void SetCharacter(char value)
    {
        _character = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetCharacter();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // Convert.ToChar accepts integral values within char range or one-character strings and
        // throws for anything else.
        SetCharacter(Convert.ToChar(objSource));
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Char;
    }

    public override TypedValue CopyFrom(TypedValue other)
    {
        // The value type is copied before the switch. An unsupported kind therefore throws
        // ArgumentOutOfRangeException with the value type already replaced and the old character
        // kept.
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.BoolItem:
                SetCharacter(System.Convert.ToChar(((BoolItem) other).GetBool()));
                break;
            case ValueKind.Int32:
                // Numeric kinds use explicit casts, which in an unchecked context keep the low 16
                // bits: Int32 65601 (0x10041) becomes 'A' (0x41).
                SetCharacter((char) ((Int32Value) other).GetInt32());
                break;
            case ValueKind.Int64:
                SetCharacter((char) ((Int64Value) other).GetLongValue());
                break;
            case ValueKind.Int16:
                SetCharacter((char) ((Int16Value) other).GetInt16());
                break;
            case ValueKind.UInt:
                SetCharacter((char) ((UIntValue) other).GetNumber());
                break;
            case ValueKind.Single:
                // The cast truncates the fraction, so 65.9f gives 'A'.
                SetCharacter((char) ((SingleValue) other).GetSingle());
                break;
            case ValueKind.CharItem:
                SetCharacter(((CharItem) other).GetChar());
                break;
            case ValueKind.IntPtr:
                SetCharacter((char) ((IntPtrValue) other).GetPointerValue());
                break;
            case ValueKind.NativeUInt:
                SetCharacter((char) ((NativeUIntValue) other).GetMagnitude());
                break;
            case ValueKind.Object:
                SetCharacter(System.Convert.ToChar(((ObjectValue) other).GetObject()));
                break;
            case ValueKind.Double2:
                SetCharacter((char) ((SByteValue) other).GetSByte());
                break;
            case ValueKind.Byte:
                SetCharacter((char) ((ByteValue) other).GetByte());
                break;
            case ValueKind.Char:
                SetCharacter(((CharValue) other).GetCharacter());
                break;
            case ValueKind.Enum:
                SetCharacter(System.Convert.ToChar(((EnumValue) other).GetEnumValue()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new CharValue();
        cloneParameter.SetCharacter(_character);
        cloneParameter.SetValueType(GetValueType());
        return cloneParameter;
    }
}
