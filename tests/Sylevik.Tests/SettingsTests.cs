using System;
using Sylevik.App;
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
    }
}
