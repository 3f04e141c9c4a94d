using System;

/// <summary>
/// A reference to an argument slot, by the slot's index.
/// </summary>
internal sealed class ArrayIndexValue : TypedValue
{
    private char _index;

    public char GetIndex()
    {
        return _index;
    }

    public void SetIndex(char value)
    {
        _index = value;
    }

    /// <summary>
    /// It reports itself empty and of kind Invalid. No shown CopyFrom switch accepts Invalid, so
    /// copying it into another value throws ArgumentOutOfRangeException.
    /// </summary>
    public override bool IsEmpty()
    {
        return true;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetIndex();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        SetIndex(Convert.ToChar(objSource));
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Invalid;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new ArrayIndexValue();
        cloneParameter.SetIndex(_index);
        cloneParameter.SetValueType(GetValueType());
        return cloneParameter;
    }

    public override TypedValue CopyFrom(TypedValue other)
    {
        // The value type is taken before the type check, so copying from anything but an
        // ArrayIndexValue throws after it has been overwritten.
        SetValueType(other.GetValueType());
        var reference = other as ArrayIndexValue;
        if (reference == null)
        {
            throw new ArgumentOutOfRangeException();
        }

        SetIndex(reference.GetIndex());
        return this;
    }
}
