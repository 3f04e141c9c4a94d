/// <summary>
/// What an encoded method declares: its parameters, the position of its return type's entry and
/// its locals.
/// </summary>
internal sealed class MethodHeader
{
    private ValueTag[] _secondaryItems;

    private int _limit;

    private TypedRecord[] _records;

    public ValueTag[] GetSecondaryItems()
    {
        return _secondaryItems;
    }

    public void SetSecondaryItems(ValueTag[] value)
    {
        _secondaryItems = value;
    }

    public int GetLimit()
    {
        return _limit;
    }

    public void SetLimit(int value)
    {
        _limit = value;
    }

    public TypedRecord[] GetRecords()
    {
        return _records;
    }

    public void SetRecords(TypedRecord[] value)
    {
        _records = value;
    }
}
