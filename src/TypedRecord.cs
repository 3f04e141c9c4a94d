/// <summary>
/// A local variable of an encoded method: the position of its type's entry.
/// </summary>
internal sealed class TypedRecord
{
    private int _typeToken;

    public int GetTypeToken()
    {
        return _typeToken;
    }

    public void SetTypeToken(int value)
    {
        _typeToken = value;
    }
}
