/*
 * Pins pure mapping and policy functions. These cover ConnectionModes parsing and serialising,
 * ResumePolicy, CoreCrashRecoveryPolicy, and how a refused offer claim is classified and worded.
 * None of them touches the network or a process.
 */
using Sylevik.App;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    // The enum values the callers used under other names were pointed at the declared ones; these
    // pin the mappings a job rests on.
    public class EnumMappingTests
    {
        [Theory]
        [InlineData(ConnectionMode.FullTunnel)]
        [InlineData(ConnectionMode.BrowserOnly)]
        public void StoredConnectionModeReadsBackAsChosen(ConnectionMode chosen)
        {
            Assert.Equal(chosen, ConnectionModes.Parse(ConnectionModes.Serialize(chosen)));
        }

        [Fact]
        public void UnsetOrUnreadableConnectionModeIsFullTunnel()
        {
            // The enum's default value is FullTunnel, so a field that was never set reads as full
            // tunnel.
            Assert.Equal(ConnectionMode.FullTunnel, default(ConnectionMode));
            Assert.Equal(ConnectionMode.FullTunnel, ConnectionModes.Parse(null));
            // An unknown text such as tun falls back to FullTunnel. A padded, capitalised Browser
            // still parses as BrowserOnly, so spaces and letter case are ignored.
            Assert.Equal(ConnectionMode.FullTunnel, ConnectionModes.Parse("tun"));
            Assert.Equal(ConnectionMode.BrowserOnly, ConnectionModes.Parse(" Browser "));
        }

        [Fact]
        public void PowerResumeReconnectsFullTunnelEvenWithoutNetwork()
        {
            // Power resume on a full tunnel reconnects even with the last flag false. A
            // browser-only session only rechecks. A network change on browser-only, or a session
            // that is not connected, gives Nothing.
            Assert.Equal(ResumeAction.Reconnect,
                ResumePolicy.Decide(SessionKind.FullTunnel, ResumeTrigger.PowerResume, true, true, false));
            Assert.Equal(ResumeAction.Recheck,
                ResumePolicy.Decide(SessionKind.BrowserOnly, ResumeTrigger.PowerResume, true, true, true));
            Assert.Equal(ResumeAction.Nothing,
                ResumePolicy.Decide(SessionKind.BrowserOnly, ResumeTrigger.NetworkChanged, true, true, false));
            Assert.Equal(ResumeAction.Nothing,
                ResumePolicy.Decide(SessionKind.NotConnected, ResumeTrigger.HealthCheckFailed, false, false, true));
        }

        [Fact]
        public void CoreFailuresThatWouldRepeatAreNotRestoredSilently()
        {
            // ConfigRejected and SocksNotReady keep the session down while a plain Crashed is
            // restored, with the same two flags in all three calls.
            Assert.False(CoreCrashRecoveryPolicy.ShouldRestoreSession(true, false, CoreFailKind.ConfigRejected));
            Assert.False(CoreCrashRecoveryPolicy.ShouldRestoreSession(true, false, CoreFailKind.SocksNotReady));
            Assert.True(CoreCrashRecoveryPolicy.ShouldRestoreSession(true, false, CoreFailKind.Crashed));
        }

        [Theory]
        [InlineData("claim_expired", true)]
        [InlineData("claim_not_eligible", true)]
        [InlineData("claim_invalid", true)]
        [InlineData("internal_error", false)]
        public void OnlyAClaimRefusedForGoodIsFinal(string code, bool final)
        {
            // A refused claim takes the button away; a network failure leaves a retry.
            OfferClaimResult result = BillingApi.ClassifyClaim(new ApiException(400, code, "refused"));
            // Each code arrives as an HTTP 400 ApiException, and of these only internal_error is
            // treated as not final.
            Assert.Equal(final, OfferForm.ClaimOutcomeIsFinal(result));
            // Every outcome, final or not, has a non-empty text for the payment form.
            Assert.False(string.IsNullOrEmpty(PaymentForm.ClaimFailureText(result)));
        }
    }
}
