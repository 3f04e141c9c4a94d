/// <summary>
/// A parameter of an encoded method: the position of its type's entry, and whether it is by-ref.
/// </summary>
internal sealed class ValueTag
{
    private int _typeToken;

    private bool _byRef;

    public int GetTypeToken()
    {
        return _typeToken;
    }

    public void SetTypeToken(int value)
    {
        _typeToken = value;
    }

    public bool IsByRef()
    {
        return _byRef;
    }

    public void SetByRef(bool value)
    {
        _byRef = value;
    }
}
