/// <summary>
/// What an encoded method declares: its parameters, the position of its return type's entry and
/// its locals.
/// </summary>
internal sealed class MethodHeader
{
    private ValueTag[] _parameters;

    private int _returnTypeToken;

    private TypedRecord[] _locals;

    public ValueTag[] GetParameters()
    {
        return _parameters;
    }

    public void SetParameters(ValueTag[] value)
    {
        _parameters = value;
    }

    public int GetReturnTypeToken()
    {
        return _returnTypeToken;
    }

    public void SetReturnTypeToken(int value)
    {
        _returnTypeToken = value;
    }

    public TypedRecord[] GetLocals()
    {
        return _locals;
    }

    public void SetLocals(TypedRecord[] value)
    {
        _locals = value;
    }
}
