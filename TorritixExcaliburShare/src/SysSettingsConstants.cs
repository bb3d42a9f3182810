namespace TorritixExcaliburShare
{
    /// <summary>
    /// Names of system settings and the separators of their list values.
    /// </summary>
    public static class SysSettingsConstants
    {
        /// <summary>The apps left out of an OS recovery, as a list of ExcaliburAppType names.</summary>
        public const string FEATURE_OSRI_APPS_EXCLUEDED = "feature.osri.apps.excluded";
        public static readonly char[] FEATURE_OSRI_APPS_EXCLUEDED_VARIABLE_SEPARATORs = { ',', ';' };
    }
}
