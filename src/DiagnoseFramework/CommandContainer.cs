namespace DiagnoseFramework
{
    /// <summary>
    /// One command of an initialization or keep-alive sequence.
    /// </summary>
    public struct CommandContainer
    {
        public byte[] command;
    }
}
