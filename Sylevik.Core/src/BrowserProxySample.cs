using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// One look at the browsers' TCP connections: how many go to our local proxy port and how
    /// many go straight out.
    /// </summary>
    public sealed class BrowserProxySample
    {
        public BrowserProxySample(int viaProxy, int direct, IList<string> browsers)
        {
            ViaProxy = viaProxy;
            Direct = direct;
            Browsers = new List<string>(browsers ?? new List<string>()).AsReadOnly();
        }

        public int ViaProxy { get; private set; }

        public int Direct { get; private set; }

        /// <summary>
        /// Browser process names seen with connections.
        /// </summary>
        public IList<string> Browsers { get; private set; }
    }
}
