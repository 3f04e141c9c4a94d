/// <summary>
/// One entry stored in the source: a token, or data such as an ItemGroup or a FieldReference.
/// </summary>
internal sealed class EntryRecord
{
    private EntryKind _entryKind;

    private int _token;

    private object _data;

    public EntryKind GetEntryKind()
    {
        return _entryKind;
    }

    public void SetEntryKind(EntryKind value)
    {
        _entryKind = value;
    }

    public int GetToken()
    {
        return _token;
    }

    public void SetToken(int value)
    {
        _token = value;
    }

    public object GetData()
    {
        return _data;
    }

    public void SetData(object value)
    {
        _data = value;
    }
}
