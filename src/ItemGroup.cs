/// <summary>
/// A named group of entries with an optional index range. Both indexes start at -1, meaning unset.
/// Items stay null until SetItems is called.
/// </summary>
internal sealed class ItemGroup : ResultFactory
{
    public ItemGroup()
    {
    }

    private string _label;

    private int _startIndex = -1;

    private int _endIndex = -1;

    private bool _enabled;

    private bool _hidden;

    private EntryRecord[] _items = null;

    public string GetLabel()
    {
        return _label;
    }

    public void SetLabel(string value)
    {
        _label = value;
    }

    public bool IsEnabled()
    {
        return _enabled;
    }

    public void SetEnabled(bool value)
    {
        _enabled = value;
    }

    public bool IsHidden()
    {
        return _hidden;
    }

    public void SetHidden(bool value)
    {
        _hidden = value;
    }

    public EntryRecord[] GetItems()
    {
        return _items;
    }

    public void SetItems(EntryRecord[] value)
    {
        _items = value;
    }

    public int GetStartIndex()
    {
        return _startIndex;
    }

    public void SetStartIndex(int value)
    {
        _startIndex = value;
    }

    public int GetEndIndex()
    {
        return _endIndex;
    }

    public void SetEndIndex(int value)
    {
        _endIndex = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override DiagnosticFrame CreateResult()
    {
        // Every group reports the Group frame kind, whatever its contents.
        return DiagnosticFrame.Group;
    }
}
