using System;
using System.IO;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// Reads one redirected output pipe of a child process on its own thread. Every chunk goes to
    /// the observer as raw bytes, and each complete line to the shared log writer. The read is
    /// unbuffered by lines, so a child that dies mid-line still leaves its last bytes behind.
    /// </summary>
    public sealed class NativeLogPump : IDisposable
    {
        readonly Stream _stream;
        readonly BoundedLogWriter _log;
        readonly Action<byte[], int> _observer;
        readonly CoreOutputLineSplitter _lines = new CoreOutputLineSplitter();
        readonly Thread _thread;
        volatile bool _disposed;

        public NativeLogPump(Stream stream, BoundedLogWriter log, Action<byte[], int> observer)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            _stream = stream;
            _log = log;
            _observer = observer;
            _thread = new Thread(Run) { IsBackground = true, Name = "native-log-pump" };
        }

        public void Start()
        {
            _thread.Start();
        }

        /// <summary>True once the pipe has ended (or the pump never started).</summary>
        public bool Wait(int ms)
        {
            if ((_thread.ThreadState & ThreadState.Unstarted) != 0) return true;
            return _thread.Join(Math.Max(0, ms));
        }

        void Run()
        {
            byte[] buffer = new byte[4096];
            try
            {
                while (!_disposed)
                {
                    int n = _stream.Read(buffer, 0, buffer.Length);
                    if (n <= 0) break;
                    // The observer gets its own copy, so a slow reader never sees the buffer
                    // change under it.
                    byte[] chunk = new byte[n];
                    Buffer.BlockCopy(buffer, 0, chunk, 0, n);
                    if (_observer != null)
                    {
                        try { _observer(chunk, n); } catch (Exception) { }
                    }
                    WriteLines(_lines.Add(chunk, n));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            // A last line without a line break is still logged.
            WriteLines(_lines.Close());
        }

        void WriteLines(System.Collections.Generic.IList<string> lines)
        {
            if (_log == null) return;
            foreach (string line in lines)
            {
                try { _log.TryWriteLine(line); } catch (Exception) { }
            }
        }

        /// <summary>Closes the pipe, which ends a read that is still blocked.</summary>
        public void Dispose()
        {
            _disposed = true;
            try { _stream.Dispose(); } catch (Exception) { }
        }
    }
}
