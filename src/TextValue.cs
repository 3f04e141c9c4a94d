/*
 * Holds a string as a typed value. CopyFrom accepts only Text or Object sources and throws
 * ArgumentOutOfRangeException for every other kind, after the value type has already been copied.
 */
using System;

internal sealed class TextValue : TypedValue
{
    private string _text;

    public string GetText()
    {
        return _text;
    }

    public void SetText(string value)
    {
        _text = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetText();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        // The cast passes null through and throws InvalidCastException for any object that is not
        // a string.
        SetText((string) objSource);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Text;
    }

    public override TypedValue CopyFrom(TypedValue other)
    {
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.Text:
                SetText(((TextValue) other).GetText());
                break;
            case ValueKind.Object:
                // The stored object must be a string or null; anything else throws
                // InvalidCastException.
                SetText((string) ((ObjectValue) other).GetObject());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new TextValue();
        // Strings are immutable, so sharing the reference gives the clone an independent value.
        cloneParameter.SetText(_text);
        cloneParameter.SetValueType(GetValueType());
        return cloneParameter;
    }
}
