namespace BranoLin
{
    /// <summary>
    /// Stored choice of restoring the logging level on exit; a saved bool reads back as 0 or OnExit.
    /// </summary>
    public enum LoggingLevelRestoration
    {
        NotConfigured = -1,
        OnExit = 1
    }
}
