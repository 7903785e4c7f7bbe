namespace Sylevik.Core
{
    /// <summary>
    /// Which browsers have their proxy fixed by an administrator's policy; such a browser ignores
    /// the system proxy the browser-only mode sets.
    /// </summary>
    public sealed class BrowserPolicyReport
    {
        public bool ChromeManaged { get; set; }

        public bool EdgeManaged { get; set; }

        public bool FirefoxManaged { get; set; }

        public bool Any { get { return ChromeManaged || EdgeManaged || FirefoxManaged; } }
    }
}
