namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
    /// <summary>
    /// Kind of a log entry written by Utility.WriteToLog
    /// </summary>
    public enum LogType
    {
        Debug,
        Info,
        Error
    }
}
