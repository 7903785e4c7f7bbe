/*
 * Runs the core process class against a shell script written to a temp dir. In one test the script
 * exits on its own with a busy-port error; in the other the program stops it. Each test checks the
 * exit snapshot, its stderr tail and how the classifiers read it. Both tests return early off
 * Unix, since the script needs /bin/sh and chmod, and each one deletes its temp dir in finally.
 */
using System;
using System.IO;
using System.Threading;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class CoreProcessTests
    {
        [Fact]
        public void ACoreThatExitsOnABusyPortIsSnapshottedWithItsTailAndClassified()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return;
            // A fresh GUID per run keeps tests that run in parallel from sharing a script or a
            // log.
            string dir = Path.Combine(Path.GetTempPath(), "sylevik-core-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // A stand-in core that fails the way xray does when its inbound port is taken.
                string exe = FakeCore(dir, "echo \"Xray 1.8.4 (Xray, Penetrates Everything.)\"\n"
                    + "echo \"Failed to start: app/proxyman/inbound: failed to listen TCP on 10808 > listen tcp 127.0.0.1:10808: bind: address already in use\" >&2\nexit 23\n");
                string log = Path.Combine(dir, "core.log");
                ProcessExitSnapshot exit = null;
                var exited = new ManualResetEvent(false);
                using (var core = new XrayProcess())
                {
                    core.ExitedDetailed += snapshot => { exit = snapshot; exited.Set(); };
                    // The script prints its version to stdout and the bind error to stderr, then
                    // exits with 23. The last argument, 7, comes back as OwnerEpoch on the
                    // snapshot, and config.json is never written because the script reads no
                    // arguments.
                    core.Start(exe, Path.Combine(dir, "config.json"), log, 7);
                    Assert.True(exited.WaitOne(10000));
                    Assert.Equal(core.RunId, exit.RunId);
                }
                Assert.Equal(7, exit.OwnerEpoch);
                Assert.False(exit.Requested);
                Assert.Equal(23, exit.ExitCode);
                // Tail holds the stderr output, and both classifiers below read it.
                Assert.Contains("address already in use", exit.Tail);
                // An exit that was not requested and has a non-zero code classifies as Crash; the
                // two other flags are false here.
                Assert.Equal(ProcessExitKind.Crash, ProcessExitClassifier.Classify(exit.Requested, false, false, exit.ExitCode));
                Assert.Equal(CoreFailKind.PortBusy, CoreFailureClassifier.Classify(exit.Tail));
                // BusyPort reads 10808 out of the same tail text.
                Assert.Equal(10808, CoreFailureClassifier.BusyPort(exit.Tail));
            }
            finally
            {
                // Only IOException is swallowed, so a leftover file never fails the test while
                // other errors still surface.
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        // A disconnect stops the running core; its exit is the program's own stop, not a crash.
        [Fact]
        public void ADisconnectStopsTheCoreAndItsExitIsPlanned()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return;
            string dir = Path.Combine(Path.GetTempPath(), "sylevik-core-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // exec makes sleep replace the shell, so the process that was started stays alive
                // until it is stopped.
                string exe = FakeCore(dir, "echo \"Xray 1.8.4 started\"\nexec sleep 60\n");
                ProcessExitSnapshot exit = null;
                var exited = new ManualResetEvent(false);
                using (var core = new XrayProcess())
                {
                    core.ExitedDetailed += snapshot => { exit = snapshot; exited.Set(); };
                    core.Start(exe, Path.Combine(dir, "config.json"), Path.Combine(dir, "core.log"), 3);
                    // No exit within 300 ms shows the core stays up before the stop.
                    Assert.False(exited.WaitOne(300));
                    // As the disconnect's session cleanup does: mark, then stop.
                    core.MarkStopping();
                    core.Stop(5000);
                    Assert.True(exited.WaitOne(10000));
                }
                // Requested is true only because MarkStopping came before Stop; the first test
                // shows it false for an exit that was not marked.
                Assert.True(exit.Requested);
                Assert.Equal(ProcessExitKind.Planned, ProcessExitClassifier.Classify(exit.Requested, false, false, exit.ExitCode));
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        // A shell script that plays the core.
        private static string FakeCore(string dir, string script)
        {
            string exe = Path.Combine(dir, "fake-core");
            File.WriteAllText(exe, "#!/bin/sh\n" + script);
            // The script must be executable before the core class can start it.
            System.Diagnostics.Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            return exe;
        }
    }
}
