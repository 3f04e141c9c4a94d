/// <summary>
/// What the data of a stored entry is: a type by name (ItemGroup), a field, a method or a string.
/// </summary>
internal enum DiagnosticFrame
{
    Group,
    Field,
    Method,
    String
}
