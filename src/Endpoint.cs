/// <summary>
/// The kind of an exception clause.
/// </summary>
internal enum Endpoint
{
    Finally,
    Fault,
    Filter,
    Catch
}
