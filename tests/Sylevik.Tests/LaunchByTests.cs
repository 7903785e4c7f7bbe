/*
 * Pins down how the launch source is chosen and rendered, and how command-line links become
 * commands. The default enum value is Manual, Compute ranks its flags, and UriScheme.ParseCommand
 * reads the link arguments.
 */
using Sylevik.App;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class LaunchByTests
    {
        [Fact]
        public void UnsetKindIsManualAndRendersManual()
        {
            Assert.Equal(LaunchByKind.Manual, default(LaunchByKind));
            Assert.Equal("manual", LaunchByPolicy.Wire(default(LaunchByKind)));
            Assert.Equal("update_guard", LaunchByPolicy.Wire(LaunchByKind.UpdateGuard));
        }

        /// <summary>
        /// The columns are guard, autostart, fresh and relaunch state. With only fresh set,
        /// Installer wins while relaunch reads "launching", but Manual wins when it reads "failed".
        /// With no flag set, "ok" still gives Manual.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, "ok", LaunchByKind.UpdateGuard)]
        [InlineData(false, true, true, "ok", LaunchByKind.Logon)]
        [InlineData(false, false, true, "launching", LaunchByKind.Installer)]
        [InlineData(false, false, true, "failed", LaunchByKind.Manual)]
        [InlineData(false, false, false, "ok", LaunchByKind.Manual)]
        public void ComputeRanksGuardThenLogonThenInstaller(bool guard, bool autostart, bool fresh, string relaunch, LaunchByKind expected)
        {
            Assert.Equal(expected, LaunchByPolicy.Compute(guard, autostart, fresh, relaunch));
        }

        // The first sylevik:// argument decides; only "paid"/"pay" (any case, cut at / ? #)
        // is the return from the payment page, any other link just shows the window.
        [Fact]
        public void LinkArgumentIsReadAsItsCommand()
        {
            Assert.Equal(UriCommand.PayReturn, UriScheme.ParseCommand(new[] { "--autostart", " SYLEVIK://Paid/?id=p1", "sylevik://open" }));
            // "payment" is not "pay", so this first link only shows the window, even though the
            // second link would have been a payment return.
            Assert.Equal(UriCommand.Show, UriScheme.ParseCommand(new[] { "sylevik://payment", "sylevik://pay" }));
            Assert.Equal(UriCommand.None, UriScheme.ParseCommand(new[] { "--autostart", "https://pay.example/" }));
            Assert.Equal(UriCommand.None, UriScheme.ParseCommand(null));
        }
    }
}
