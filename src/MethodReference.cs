/// <summary>
/// A method or constructor by name and parameter types. The declaring entry's token and each
/// parameter entry's token are positions of type entries.
/// </summary>
internal sealed class MethodReference : ResultFactory
{
    private EntryRecord _declaringEntry;

    private bool _static;

    private string _name;

    private EntryRecord[] _parameterEntries;

    public EntryRecord GetDeclaringEntry()
    {
        return _declaringEntry;
    }

    public void SetDeclaringEntry(EntryRecord value)
    {
        _declaringEntry = value;
    }

    public bool IsStatic()
    {
        return _static;
    }

    public void SetStatic(bool value)
    {
        _static = value;
    }

    public string GetName()
    {
        return _name;
    }

    public void SetName(string value)
    {
        _name = value;
    }

    public EntryRecord[] GetParameterEntries()
    {
        return _parameterEntries;
    }

    public void SetParameterEntries(EntryRecord[] value)
    {
        _parameterEntries = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override DiagnosticFrame CreateResult()
    {
        return DiagnosticFrame.Method;
    }
}
