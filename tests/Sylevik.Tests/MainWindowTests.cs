using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Sylevik.App;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    // The main window as Program.Main makes it, and the settings it reads back. Runs under Xvfb.
    public class MainWindowTests
    {
        // The program runs in a process of its own with a home of its own: its startup fetches
        // and failovers must not touch this process's shared state or the user's settings.
        [Fact]
        public void ProgramMainOpensTheMainWindow()
        {
            string home = Path.Combine(Path.GetTempPath(), "sylevik-main-" + Guid.NewGuid().ToString("N"));
            string dataHome = Path.Combine(home, ".local", "share");
            Directory.CreateDirectory(dataHome);
            // The test output holds Sylevik.exe with its config, libraries and Win32 stand-in.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(typeof(MainForm).Assembly.Location));
            bool mono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : string.Empty)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            string log = Path.Combine(dataHome, "Sylevik", "logs", "sylevik.log");
            string text = string.Empty;
            var errors = new System.Text.StringBuilder();
            using (Process program = Process.Start(info))
            {
                program.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
                program.BeginErrorReadLine();
                try
                {
                    // The startup path logs its autoconnect decision once the window is shown.
                    for (int waited = 0; waited < 60000 && !text.Contains("autoconnect skipped"); waited += 250)
                    {
                        Thread.Sleep(250);
                        if (program.HasExited)
                        {
                            lock (errors) Assert.Fail("the program exited " + program.ExitCode + ": " + text + errors);
                        }
                        try { text = File.ReadAllText(log); } catch (IOException) { }
                    }
                }
                finally
                {
                    if (!program.HasExited) program.Kill();
                    program.WaitForExit(10000);
                }
            }
            try { Directory.Delete(home, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Assert.Contains("app_start Sylevik", text);
            Assert.Contains("autoconnect skipped: запуск вручную", text);
            Assert.DoesNotContain("uncaught_exception", text);
        }

        // A second start while a copy holds the single-instance mutex hands its link to that copy
        // and ends, before telemetry or a window. (Mono keeps named mutexes per process, so two
        // processes never meet here; the running copy is this test's own hold.)
        [Fact]
        public void SecondStartHandsItsLinkToTheRunningCopy()
        {
            const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
            Action<string> stepSink = DeviceId.StepSink;
            Exception fault = null;
            try
            {
                using (var running = new Mutex(true, Program.SingleInstanceMutexName))
                {
                    var second = new Thread(() =>
                    {
                        try { typeof(Program).GetMethod("Main", Hidden).Invoke(null, new object[] { new[] { "sylevik://paid" } }); }
                        catch (Exception e) { fault = e; }
                    }) { IsBackground = true };
                    second.SetApartmentState(ApartmentState.STA);
                    second.Start();
                    Assert.True(second.Join(30000), "the second start went on to open the program");
                }
                Assert.Null(fault);
                Assert.Null(typeof(Program).GetField("_telemetry", Hidden).GetValue(null));
            }
            finally
            {
                // Main hooked the program's crash handlers and log sinks into this process.
                AppDomain.CurrentDomain.UnhandledException -= (UnhandledExceptionEventHandler)Delegate.CreateDelegate(
                    typeof(UnhandledExceptionEventHandler), typeof(Program).GetMethod("OnUnhandledException", Hidden));
                System.Windows.Forms.Application.ThreadException -= (ThreadExceptionEventHandler)Delegate.CreateDelegate(
                    typeof(ThreadExceptionEventHandler), typeof(Program).GetMethod("OnThreadException", Hidden));
                CoreLog.SetSink(null, null);
                DeviceId.StepSink = stepSink;
            }
        }
    }
}
