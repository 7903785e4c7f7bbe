/*
 * Background job that answers a chat request for logs. It flushes the app log, reads the last 300
 * lines, publishes them through telemetry, then hands the outcome back to the UI thread for
 * FinishChatAction. Run has the WaitCallback shape and ignores its state argument; all four fields
 * must be set before it runs.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    partial class MainForm
    {
        // Журнал по запросу из чата: хвост файла журнала уходит в телеметрию.
        private sealed class LogPublishJob
        {
            public ChatActionRequest request;
            public ChatActionKind kind;
            public TelemetryClient telemetry;
            public MainForm owner;

            internal void Run(object state)
            {
                ChatActionOutcome outcome;
                try
                {
                    AppLog.Write("manual_logs_request id=" + request.Id);
                    // The flush comes before the read so lines written so far, including the
                    // request line just above, are in the file when the tail is read.
                    AppLog.Flush(2000);
                    global::System.Collections.Generic.List<string> tail = LogTail.ReadLastLines(AppPaths.AppLogPath, 300);
                    // A null tail gets a user-facing message. An exception gets the same code but
                    // a null message.
                    if (tail == null)
                    {
                        AppLog.Write("manual_logs_fail log unreadable");
                        outcome = ChatActionOutcome.Failed(kind, "log_unreadable",
                            "Файл журнала не прочитался — попробуйте ещё раз через минуту.");
                    }
                    else
                    {
                        // PublishManual returns how many lines it sent, which is logged beside
                        // tail.Count. The blocking telemetry flush follows so the lines go out
                        // before success is reported.
                        int sent = AppLogStream.PublishManual(tail, new global::System.Action<string>(telemetry.TrackManualLog));
                        telemetry.FlushBlocking(3000);
                        AppLog.Write("manual_logs_sent lines=" + sent.ToString(CultureInfo.InvariantCulture) +
                            " of=" + tail.Count.ToString(CultureInfo.InvariantCulture));
                        outcome = ChatActionOutcome.Done(kind, "app_logs");
                    }
                }
                catch (Exception error)
                {
                    AppLog.Write("manual_logs_fail " + error.GetType().Name + ": " + error.Message);
                    outcome = ChatActionOutcome.Failed(kind, "log_unreadable", null);
                }
                ChatActionOutcome captured = outcome;
                // Both the success and failure paths reach this point, and FinishChatAction runs
                // on the UI thread through OnUi.
                owner.OnUi(new MethodInvoker(delegate()
                {
                    owner.FinishChatAction(request, captured);
                }));
            }
        }
    }
}
