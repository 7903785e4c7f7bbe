/*
 * Exercises the three routes by which the app sends its log: the retention runner's uninstall
 * funnel, the chat's send-logs action and the logs window's support button. Each test builds its
 * own telemetry client and outbox over a local ListenerServer. It plants that client into private
 * fields of RetentionRunner or MainForm by reflection, triggers the route, then searches the
 * listener's recorded requests for the expected text. The collection attribute puts the class in
 * the shared forms collection, so xUnit never runs these tests in parallel with the other tests of
 * that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App;
using Sylevik.App.Ui;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    // The three ways the program sends its log, each against a listener of the test's own.
    [Collection(FormsCollection.Name)]
    public class LogSendingTests : IDisposable
    {
        /// <summary>
        /// Covers private instance and static members both, since the tests reach static members of
        /// RetentionRunner as well as instance fields and methods of MainForm.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Each test instance gets its own temporary folder for the outbox files, so runs never
        /// share queued telemetry; Dispose removes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sylevik-logsend-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every request gets a 200 with a small JSON body, so each send the tests trigger is
        /// answered as accepted and only what reached the listener is checked.
        /// </summary>
        private readonly ListenerServer _server = new ListenerServer(req => ListenerServer.Json(200, "{\"id\":1,\"ts\":\"2026-01-01T00:00:00Z\"}"));
        private readonly TelemetryClient _telemetry;

        public LogSendingTests()
        {
            // The token and the outbox storage are set up by waiting on each task, so the client
            // can send before any test body starts.
            _telemetry = new TelemetryClient(_server.BaseUrl, "dev-1", "legacy/1.4.132");
            _telemetry.SetClientToken("tok", "account:1").Wait();
            _telemetry.InitializeStorageAsync(new BoundedTelemetryOutbox(_dir), "account:1").Wait();
        }

        public void Dispose()
        {
            _telemetry.Dispose();
            _server.Dispose();
            // Cleanup errors are swallowed so a folder still in use never turns a passing test
            // into a failure.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        // The retention process exits right after SendFunnel: the funnel must be out by then.
        [Fact]
        public void UninstallFunnelIsSentBeforeTheRetentionRunnerReturns()
        {
            // The runner keeps its client in a static field; planting this test's client there
            // makes Track and SendFunnel go to the local listener.
            FieldInfo field = typeof(RetentionRunner).GetField("_telemetry", Hidden);
            field.SetValue(null, _telemetry);
            try
            {
                typeof(RetentionRunner).GetMethod("Track", Hidden).Invoke(null, new object[] { "uninstall_started", null, null, null });
                // The request list is checked right after with no polling, so SendFunnel itself
                // must have completed the send before it returns.
                typeof(RetentionRunner).GetMethod("SendFunnel", Hidden).Invoke(null, null);
            }
            finally
            {
                // Cleared in finally so the static field never keeps this test's client after it
                // is disposed.
                field.SetValue(null, null);
            }
            // The list is read under its own lock, as everywhere in these tests, since the
            // listener may be recording into it.
            lock (_server.Requests) Assert.Contains(_server.Requests, r => r.Body.Contains("\"uninstall_started\""));
        }

        [Fact]
        public void ChatSendLogsActionSendsTheLogTail()
        {
            using (MainForm form = LiveForm())
            {
                // Reading Handle creates the window handle, which a form needs before work can be
                // marshalled back onto its thread.
                Assert.NotEqual(IntPtr.Zero, form.Handle);
                // A per-run id lets the assertion find this exact request in the sent log text;
                // for example, a tick count of 255 gives ca_ff.
                string id = "ca_" + Environment.TickCount.ToString("x");
                ChatActionOutcome outcome = null;
                // The request's Complete callback stores the outcome, and the loop below waits
                // until it is set.
                typeof(MainForm).GetMethod("HandleChatAction", Hidden).Invoke(form, new object[]
                {
                    new ChatActionRequest { Id = id, Kind = ChatActionKind.SendLogs, Complete = o => outcome = o },
                });
                // Polls for up to 20000 ms in 50 ms steps, pumping the message loop each time so
                // callbacks the form posts to its own thread can run and set outcome.
                for (int waited = 0; outcome == null && waited < 20000; waited += 50)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                // The action must report Done, and some request body must carry the manual logs
                // marker with the same id.
                Assert.Equal(ChatActionResult.Done, outcome.Result);
                lock (_server.Requests) Assert.Contains(_server.Requests, r => r.Body.Contains("manual_logs_request id=" + id));
            }
        }

        [Fact]
        public void LogsSectionSendButtonWritesTheLogToSupport()
        {
            using (MainForm form = LiveForm())
            {
                // A token and a chat client aimed at the listener are planted so the logs window's
                // send has somewhere to post.
                typeof(MainForm).GetField("_clientToken", Hidden).SetValue(form, "tok");
                typeof(MainForm).GetField("_chat", Hidden).SetValue(form, new SupportChatApi(_server.BaseUrl, "dev-1", "legacy/1.4.132", 5000));
                // After OpenLogs the window is read back from _logsForm to reach its button.
                typeof(MainForm).GetMethod("OpenLogs", Hidden).Invoke(form, null);
                LogsForm logs = (LogsForm)typeof(MainForm).GetField("_logsForm", Hidden).GetValue(form);
                // The button is looked for only among the children of the window's direct child
                // controls; Single throws if none or more than one has that caption.
                logs.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<FlatButton>())
                    .Single(b => b.Text == "Отправить в поддержку").PerformClick();
                // A match is a post to the chat messages path whose body carries the log separator
                // line.
                Func<ListenerServer.Seen, bool> report = r => r.PathAndQuery == "/app/v1/chat/messages" && r.Body.Contains("--- журнал ---");
                // The click does not wait for the send, so the loop polls for up to about 20000 ms
                // and returns on the first match; falling through reaches the failure below.
                for (int waited = 0; waited < 20000; waited += 50)
                {
                    lock (_server.Requests) if (_server.Requests.Any(report)) return;
                    Thread.Sleep(50);
                }
                Assert.Fail("no support message with the log");
            }
        }

        // The preview window with the live paths on, sending through this test's telemetry.
        private MainForm LiveForm()
        {
            // _demo is turned off so the form takes its live paths, and _telemetry is replaced so
            // those paths report to this test's listener.
            MainForm form = MainForm.CreateForPreview("active");
            typeof(MainForm).GetField("_demo", Hidden).SetValue(form, false);
            typeof(MainForm).GetField("_telemetry", Hidden).SetValue(form, _telemetry);
            return form;
        }
    }
}
