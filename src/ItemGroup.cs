/// <summary>
/// A type by its name, with the entries of its generic arguments as items, or by the index of a
/// generic argument of the type or of the method. Both indexes start at -1, meaning unset.
/// Items stay null until SetItems is called.
/// </summary>
internal sealed class ItemGroup : ResultFactory
{
    public ItemGroup()
    {
    }

    private string _label;

    private int _typeArgumentIndex = -1;

    private int _methodArgumentIndex = -1;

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

    public int GetTypeArgumentIndex()
    {
        return _typeArgumentIndex;
    }

    public void SetTypeArgumentIndex(int value)
    {
        _typeArgumentIndex = value;
    }

    public int GetMethodArgumentIndex()
    {
        return _methodArgumentIndex;
    }

    public void SetMethodArgumentIndex(int value)
    {
        _methodArgumentIndex = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override DiagnosticFrame CreateResult()
    {
        // Every group reports the Group frame kind, whatever its contents.
        return DiagnosticFrame.Group;
    }
}
