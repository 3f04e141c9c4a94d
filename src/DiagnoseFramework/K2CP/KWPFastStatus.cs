namespace DiagnoseFramework.K2CP
{
    /// <summary>
    /// The transport that KWPFast found during initialisation.
    /// </summary>
    public enum KWPFastStatus
    {
        NotInitialized,
        InitializedCAN,
        Initialized7O1,
        Initialized8N1
    }
}
