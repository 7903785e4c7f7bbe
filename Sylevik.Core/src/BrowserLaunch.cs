namespace Sylevik.Core
{
    /// <summary>
    /// One way to open a page: a program and its arguments, through the shell or directly, and
    /// whether it must run as the desktop user rather than as this (possibly elevated) process.
    /// </summary>
    public sealed class BrowserLaunch
    {
        public BrowserLaunch(string fileName, string arguments, bool useShellExecute, bool runAsUser)
        {
            FileName = fileName;
            Arguments = arguments;
            UseShellExecute = useShellExecute;
            RunAsUser = runAsUser;
        }

        public string FileName { get; private set; }

        public string Arguments { get; set; }

        public bool UseShellExecute { get; private set; }

        public bool RunAsUser { get; private set; }
    }
}
