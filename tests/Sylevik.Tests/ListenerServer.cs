/*
 * Runs a loopback HTTP listener on a background thread for client tests. The constructor picks a
 * port, starts the listener and launches Loop. For each request, Loop records a Seen copy in
 * Requests, asks the handler for a Reply and writes it back. Dispose stops the listener, which
 * makes the blocked GetContext throw and ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Sylevik.Tests
{
    /// <summary>
    /// A local HTTP server for API client tests: answers each request with the handler's reply
    /// and keeps the requests it saw. Listens on http://127.0.0.1:&lt;free port&gt;/.
    /// </summary>
    internal sealed class ListenerServer : IDisposable
    {
        /// <summary>
        /// The defaults give a 200 JSON reply with an empty body. Any Headers are copied onto the
        /// response after the status and content type are set.
        /// </summary>
        public sealed class Reply
        {
            public int Status = 200;
            public string Body = string.Empty;
            public string ContentType = "application/json";
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
        }

        /// <summary>
        /// Snapshot of one request, taken before the handler is asked for a reply.
        /// </summary>
        public sealed class Seen
        {
            public string Method;
            public string PathAndQuery;
            public string Body;
            public WebHeaderCollection Headers;
        }

        private HttpListener _listener;
        private readonly Func<Seen, Reply> _handler;
        private readonly Thread _thread;
        /// <summary>
        /// Written only by the listener thread, under a lock on the list itself.
        /// </summary>
        public readonly List<Seen> Requests = new List<Seen>();

        public ListenerServer(Func<Seen, Reply> handler)
        {
            _handler = handler;
            // The free port is released before the listener takes it, so a parallel test's
            // connection may grab it in between: then another free port is taken.
            for (int attempt = 1; ; attempt++)
            {
                // At most five attempts are made: the catch filter lets the fifth failure
                // propagate out of the constructor.
                BaseUrl = "http://127.0.0.1:" + FreePort();
                _listener = new HttpListener();
                _listener.Prefixes.Add(BaseUrl + "/");
                try
                {
                    _listener.Start();
                    break;
                }
                catch (Exception) when (attempt < 5)
                {
                    _listener.Close();
                }
            }
            // A background thread does not keep the test process alive if Dispose is never called.
            _thread = new Thread(Loop) { IsBackground = true };
            _thread.Start();
        }

        public string BaseUrl { get; private set; }

        public static Reply Json(int status, string body)
        {
            return new Reply { Status = status, Body = body };
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext blocks until a request arrives. Once Dispose stops the listener it
                // throws, and returning here ends the thread.
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                var seen = new Seen
                {
                    Method = ctx.Request.HttpMethod,
                    PathAndQuery = ctx.Request.Url.PathAndQuery,
                    Headers = new WebHeaderCollection { ctx.Request.Headers },
                };
                // The whole body is read as UTF-8 before the handler sees the request.
                using (var reader = new System.IO.StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    seen.Body = reader.ReadToEnd();
                // The request is recorded before the reply is written, so once a client call has
                // returned, its request is already in Requests.
                lock (Requests) Requests.Add(seen);
                Reply reply = _handler(seen);
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = reply.ContentType;
                foreach (var h in reply.Headers) ctx.Response.Headers[h.Key] = h.Value;
                // A null Body is sent as empty. The length is set from the encoded byte count
                // rather than the character count, so non-ASCII bodies get the right length.
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body ?? string.Empty);
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free port. The probe is stopped at once, and that
        /// gap is what the constructor retries around.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Stopping unblocks the loop's GetContext, and any exception while stopping or closing
            // is swallowed.
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }
}
