using System;

/// <summary>
/// Holds any object: a reference, or a boxed value whose type has no holder of its own.
/// </summary>
internal sealed class ObjectValue : TypedValue
{
    private object _object;

    public object GetObject()
    {
        return _object;
    }

    public void SetObject(object value)
    {
        _object = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetObject();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object objSource)
    {
        SetObject(objSource);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind()
    {
        return ValueKind.Object;
    }

    public override TypedValue Clone()
    {
        var cloneParameter = new ObjectValue();
        cloneParameter.SetObject(_object);
        cloneParameter.SetValueType(GetValueType());
        return cloneParameter;
    }

    /// <summary>
    /// Any value boxes into the holder. Only a by-ref entry, which has no value of its own, throws.
    /// </summary>
    public override TypedValue CopyFrom(TypedValue other)
    {
        SetValueType(other.GetValueType());
        if (other.GetKind() == ValueKind.Invalid)
        {
            throw new ArgumentOutOfRangeException();
        }

        SetObject(other.GetValue());
        return this;
    }
}
