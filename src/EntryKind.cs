/// <summary>
/// A stored entry is either a metadata token of the module or data described by a
/// DiagnosticFrame kind.
/// </summary>
internal enum EntryKind
{
    Token,
    Data
}
