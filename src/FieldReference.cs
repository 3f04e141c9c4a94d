/// <summary>
/// A field by name. The declaring entry's token is the position of the declaring type's entry.
/// </summary>
internal sealed class FieldReference : ResultFactory
{
    private EntryRecord _declaringEntry;

    private bool _static;

    private string _name;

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

    [System.Runtime.CompilerServices.SpecialName]
    public override DiagnosticFrame CreateResult()
    {
        return DiagnosticFrame.Field;
    }
}
