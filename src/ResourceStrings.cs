/// <summary>
/// The program's hidden strings. Nothing here decodes them: a key is handed back as its own text.
/// </summary>
internal static class ResourceStrings
{
    public static string ResolveString(int key)
    {
        return key.ToString();
    }
}
