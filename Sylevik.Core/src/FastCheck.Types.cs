/*
 * Failover steps, health verdicts, 5xx origins, and two resolver delegates whose out parameter
 * reports a ReachStep alongside the result.
 */
using System.Collections.Generic;
using System.Net;

namespace Sylevik.Core {
    public enum FailoverStep {
        NextNode,
        SecondPass,
        Stop
    }

    public delegate IPAddress FastCheckResolver(string host, out ReachStep word);

    /// <summary>
    /// Same shape as FastCheckResolver, but returns a list of addresses instead of one.
    /// </summary>
    public delegate IList<IPAddress> FastCheckSetResolver(string host, out ReachStep word);

    public enum HealthTickVerdict {
        Ok,
        NodeFail,
        TunnelFail
    }

    public enum Http5xxOrigin {
        Remote,
        LocalProxy,
        ProbeHost
    }
}
