namespace utilities
{
    /// <summary>
    /// Raised by OSUtilities before a shutdown or reboot it starts.
    /// </summary>
    public delegate void SystemChangedEventHandler(SystemChangedEventArgs e);
}
