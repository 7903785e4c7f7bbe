using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// A log file of bounded size. Writers only queue (never block on the disk); one background
    /// thread appends the queue to the file and rolls it to path.1, path.2, … when it would grow
    /// past its size, keeping the given number of files. A full queue drops the new record and
    /// counts it, so a disk that hangs cannot stall the program.
    /// </summary>
    public sealed class BoundedLogWriter
    {
        private const int DefaultQueueBytes = 1048576;
        private const int DefaultQueueRecords = 256;
        private static readonly Dictionary<string, BoundedLogWriter> SharedWriters =
            new Dictionary<string, BoundedLogWriter>(StringComparer.OrdinalIgnoreCase);
        private static readonly byte[] NewLine = Encoding.UTF8.GetBytes("\r\n");

        private readonly string _path;
        private readonly long _maxBytes;
        private readonly int _files;
        private readonly int _queueBytes;
        private readonly int _queueRecords;
        private readonly object _sync = new object();
        private readonly Queue<byte[]> _queue = new Queue<byte[]>();
        private int _queuedBytes;
        private bool _writing;
        private bool _workerStarted;
        private long _dropped;

        public BoundedLogWriter(string path, long maxBytes, int files, int queueBytes, int queueRecords)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("path");
            _path = path;
            _maxBytes = Math.Max(4096, maxBytes);
            _files = Math.Max(1, files);
            _queueBytes = Math.Max(4096, queueBytes);
            _queueRecords = Math.Max(1, queueRecords);
        }

        /// <summary>One writer per file, so several sources of the same file share its queue and roll.</summary>
        public static BoundedLogWriter Shared(string path, int maxBytes, int files)
        {
            lock (SharedWriters)
            {
                BoundedLogWriter writer;
                if (!SharedWriters.TryGetValue(path, out writer))
                {
                    writer = new BoundedLogWriter(path, maxBytes, files, DefaultQueueBytes, DefaultQueueRecords);
                    SharedWriters[path] = writer;
                }
                return writer;
            }
        }

        public string Path { get { return _path; } }

        /// <summary>Records dropped because the queue was full.</summary>
        public long Dropped { get { return Interlocked.Read(ref _dropped); } }

        public bool TryWriteLine(string line)
        {
            byte[] text = Encoding.UTF8.GetBytes(line ?? string.Empty);
            byte[] record = new byte[text.Length + NewLine.Length];
            Buffer.BlockCopy(text, 0, record, 0, text.Length);
            Buffer.BlockCopy(NewLine, 0, record, text.Length, NewLine.Length);
            return Enqueue(record);
        }

        /// <summary>Waits until everything queued so far is on disk; false when the time ran out.</summary>
        public bool Flush(int timeoutMs)
        {
            int started = Environment.TickCount;
            lock (_sync)
            {
                while (_queue.Count > 0 || _writing)
                {
                    int left = timeoutMs - unchecked(Environment.TickCount - started);
                    if (left <= 0) return false;
                    Monitor.Wait(_sync, left);
                }
                return true;
            }
        }

        private bool Enqueue(byte[] record)
        {
            lock (_sync)
            {
                if (_queue.Count >= _queueRecords || _queuedBytes + record.Length > _queueBytes)
                {
                    _dropped++;
                    return false;
                }
                _queue.Enqueue(record);
                _queuedBytes += record.Length;
                if (!_workerStarted)
                {
                    _workerStarted = true;
                    Thread worker = new Thread(Run) { IsBackground = true, Name = "log " + System.IO.Path.GetFileName(_path) };
                    worker.Start();
                    // The worker is a background thread: what is still queued when the process
                    // ends (a hidden mode returning from Main) is written out first.
                    AppDomain.CurrentDomain.ProcessExit += delegate { Flush(1000); };
                }
                Monitor.PulseAll(_sync);
                return true;
            }
        }

        private void Run()
        {
            while (true)
            {
                List<byte[]> batch = new List<byte[]>();
                lock (_sync)
                {
                    while (_queue.Count == 0) Monitor.Wait(_sync);
                    while (_queue.Count > 0) batch.Add(_queue.Dequeue());
                    _queuedBytes = 0;
                    _writing = true;
                }
                try { WriteBatch(batch); }
                catch (Exception) { }
                lock (_sync)
                {
                    _writing = false;
                    Monitor.PulseAll(_sync);
                }
            }
        }

        private void WriteBatch(List<byte[]> batch)
        {
            string dir = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            FileStream stream = Open();
            try
            {
                foreach (byte[] record in batch)
                {
                    // A file that would pass its size rolls first; a record bigger than the
                    // whole size still goes into a fresh file rather than being lost.
                    if (stream.Length > 0 && stream.Length + record.Length > _maxBytes)
                    {
                        stream.Dispose();
                        Roll();
                        stream = Open();
                    }
                    stream.Write(record, 0, record.Length);
                }
                stream.Flush();
            }
            finally
            {
                stream.Dispose();
            }
        }

        private FileStream Open()
        {
            return new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        }

        private void Roll()
        {
            // path.N-1 is the oldest kept file; with one file the log simply starts over.
            if (_files <= 1)
            {
                File.Delete(_path);
                return;
            }
            string oldest = RolledName(_files - 1);
            if (File.Exists(oldest)) File.Delete(oldest);
            for (int i = _files - 2; i >= 1; i--)
            {
                string from = RolledName(i);
                if (File.Exists(from)) File.Move(from, RolledName(i + 1));
            }
            File.Move(_path, RolledName(1));
        }

        private string RolledName(int index)
        {
            return _path + "." + index.ToString(CultureInfo.InvariantCulture);
        }
    }
}
