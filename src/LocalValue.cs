using System;

/// <summary>
/// A by-ref slot: it refers to another holder, which GetReferencedValue gives. Its value is that
/// holder's, and copying one LocalValue into another shares the holder.
/// </summary>
internal sealed class LocalValue : TypedValue
{
    private TypedValue _referenced;

    public TypedValue GetReferencedValue()
    {
        return _referenced;
    }

    public void SetReferencedValue(TypedValue value)
    {
        _referenced = value;
    }

    public override bool IsEmpty()
    {
        return true;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        // With no referenced holder set, reading or writing throws NullReferenceException.
        return _referenced.GetValue();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        _referenced.SetValue(objSource);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Invalid;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new LocalValue();
        // The clone refers to the same holder, so writes through either reach one value.
        cloneParameter.SetReferencedValue(_referenced);
        cloneParameter.SetValueType(GetValueType());
        return cloneParameter;
    }

    public override TypedValue CopyFrom(TypedValue other)
    {
        SetValueType(other.GetValueType());
        // Only another by-ref slot can be copied; any other source throws, after the value type
        // has been replaced.
        var local = other as LocalValue;
        if (local == null)
        {
            throw new ArgumentOutOfRangeException();
        }

        SetReferencedValue(local.GetReferencedValue());
        return this;
    }
}
