namespace Sylevik.Core
{
    /// <summary>
    /// What the first_open event reports about this copy of the program.
    /// </summary>
    public sealed class AttributionFirstOpenContext
    {
        public AttributionFirstOpenContext(string appBuild, string arch, string appVersion, string osVersion)
        {
            AppBuild = appBuild;
            Arch = arch;
            AppVersion = appVersion;
            OsVersion = osVersion;
        }

        public string AppBuild { get; private set; }
        public string Arch { get; private set; }
        public string AppVersion { get; private set; }
        public string OsVersion { get; private set; }
    }
}
