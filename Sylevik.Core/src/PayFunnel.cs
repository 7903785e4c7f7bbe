using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Telemetry of the payment funnel: steps (created, page opened…), failures and the final
    /// result as the server reported it. It only reports; nothing here decides a payment. Without
    /// a Sender the calls do nothing, and a failing sender never breaks the payment.
    /// </summary>
    public static class PayFunnel
    {
        /// <summary>Hands one event to telemetry: type, level, message and data.</summary>
        public delegate void EventSink(string type, string level, string message, Dictionary<string, string> data);

        public static EventSink Sender { get; set; }

        /// <summary>A step of the funnel, e.g. "create" or "page_open/browser_started".</summary>
        public static void Step(string step, string paymentId)
        {
            Send(TelemetryEventTypes.PayStep, "info", step, paymentId);
        }

        /// <summary>A failed step, e.g. "page_open/no_browser", at the given level.</summary>
        public static void Fail(string step, string paymentId, string level)
        {
            Send(TelemetryEventTypes.PayFail, level, step, paymentId);
        }

        /// <summary>How the payment ended as the server reported it: succeeded, canceled, timeout.</summary>
        public static void Result(string result, string paymentId, string level)
        {
            Send(TelemetryEventTypes.PayResult, level, result, paymentId);
        }

        private static void Send(string type, string level, string step, string paymentId)
        {
            EventSink sink = Sender;
            if (sink == null)
            {
                return;
            }
            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "step", step ?? string.Empty },
            };
            if (!string.IsNullOrEmpty(paymentId))
            {
                data["payment_id"] = paymentId;
            }
            try
            {
                sink(type, string.IsNullOrEmpty(level) ? "info" : level, step, data);
            }
            catch (Exception)
            {
                // Telemetry must never stop a payment.
            }
        }
    }
}
