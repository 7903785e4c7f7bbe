namespace Sylevik.App
{
    // The analytics side of one failed attempt (ConnectFailureTelemetry.Classify).
    internal sealed class ConnectFailureVerdict
    {
        // auth_fail, connect_fail or trial_request_fail.
        public string EventType { get; set; }

        // The API was not reached at all (a transport failure, not a refusal).
        public bool ApiUnreachable { get; set; }
    }
}
