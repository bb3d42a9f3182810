namespace TorritixExcaliburShare
{
    /// <summary>
    /// Names of the apps an OS recovery can add.
    /// </summary>
    public static class ExcaliburAppType
    {
        /// <summary>The WinRE redirection utility (winre_util.zip).</summary>
        public const string WinreUtility = "WinreUtility";
    }
}
