namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
    /// <summary>
    /// What to do on which machine
    /// </summary>
    public class AutoExitShutdownInfo
    {
        public string Machine;
        public ShutdownMethod ShutdownMethod;
    }
}
