using System;
using Sylevik.App;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class SettingsTests
    {
        // This machine has no schtasks.exe, so the logon-start task cannot be written. The switch
        // must then fail (Settings flips it back and says so), not pass for switched on.
        [Fact]
        public void LogonStartThatCannotBeWrittenFails()
        {
            Assert.Throws<InvalidOperationException>(() => AppSettings.AutoStartEnabled = true);
            Assert.False(AppSettings.AutoStartEnabled);
        }

        // The access key from support is checked by fetching it: only an ended subscription makes
        // it dead (the settings note and the "clear key" card); a device limit or no answer do not.
        [Fact]
        public void ManualKeyIsDeadOnlyWhenItsSubscriptionHasEnded()
        {
            string state = "expired";
            using (var server = new ListenerServer(seen =>
            {
                var reply = new ListenerServer.Reply { ContentType = "text/plain" };
                reply.Headers["x-sub-state"] = state;
                return reply;
            }))
            {
                var client = new SubscriptionClient("hwid-1234567890abcdef", "t", 5000);
                Assert.Equal(ManualKeyVerdict.Stub, ManualKeyPolicy.Judge(client.Fetch(server.BaseUrl + "/s/key")));
                state = "device_limit";
                Assert.Equal(ManualKeyVerdict.Live, ManualKeyPolicy.Judge(client.Fetch(server.BaseUrl + "/s/key")));
            }
            Assert.Equal(ManualKeyVerdict.Net, ManualKeyPolicy.Judge(null));
        }
    }
}
