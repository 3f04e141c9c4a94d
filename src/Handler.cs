using System;

/// <summary>
/// One instruction: the method that runs it, and its target, which says what operand it reads.
/// </summary>
internal sealed class Handler
{
    public Action<TypedValue> Callback;

    public HandlerTarget Target;
}

internal sealed class HandlerTarget
{
    private readonly ElementKind _elementKind;

    public HandlerTarget(ElementKind elementKind)
    {
        _elementKind = elementKind;
    }

    public ElementKind GetElementKind()
    {
        return _elementKind;
    }
}
