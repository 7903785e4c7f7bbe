using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security;
using System.Text;
using System.Threading;

namespace Sylevik.Core {
    /// <summary>
    /// Owns at most one running core process. Each Start bumps the run id, and output lines and
    /// exit snapshots carry that id so callers can drop those of an older run. All mutable state is
    /// guarded by _sync except _startedRunId, which pump threads update with Interlocked.
    /// </summary>
    public sealed class XrayProcess : IDisposable {
        public const string CoreExeName = "sylevik-core7.exe";
        readonly object _sync = new object();
        Process _process;
        BoundedLogWriter _log;
        NativeLogPump _stdoutPump;
        NativeLogPump _stderrPump;
        BoundedRunLogBuffer _runBuffer;
        bool _stopRequested;
        /// <summary>
        /// 0 until the first Start; every Start adds one, so a real run id is never 0.
        /// </summary>
        long _runId;
        int _ownerEpoch;
        // The last run that announced service readiness. Compared with the
        // monotonically-increasing run id, stored atomically by the output pumps.
        long _startedRunId;
        int? _lastExitCode;
        /// <summary>
        /// -1 means no run offset is known; LogLength also returns -1 for an empty or unreadable
        /// path.
        /// </summary>
        long _runLogOffset = -1;
        string _runLogPath;

        public const int OrphanForceWaitMs = 1500;

        // Core output is UTF-8; older logs may hold text written in the legacy
        // ANSI code page.
        public static readonly Encoding LogEncoding = new UTF8Encoding(false);
        static readonly Encoding LegacyOutputEncoding = Encoding.Default;

        // Byte budget per character when reading a bounded log window.
        const int MaxBytesPerChar = 4;

        /// <summary>
        /// 32 characters long; ReadLogFrom reserves that much of maxChars for it when a read is
        /// capped.
        /// </summary>
        const string TailTruncatedMarker = "\ncore_tail_truncated read_cap=1\n";

        /// Raised on the internal owned-process thread after Xray exits.
        public event Action<bool> Exited;
        /// Exact owned-process lifecycle snapshot. Raised outside the lock; its
        /// callback must marshal UI work.
        public event Action<ProcessExitSnapshot> ExitedDetailed;
        /// Output lines of a run, tagged with its run id. Raised on a pump thread
        /// outside process locks; callbacks must marshal to UI.
        public event Action<long, string> OutputLine;

        public long RunId { get { lock (_sync) return _runId; } }
        public bool AnnouncedStarted {
            get {
                long id; lock (_sync) id = _runId;
                // id 0 means no Start yet. Only the current run counts: a ready line from an older
                // run leaves this false.
                return id != 0 && Interlocked.Read(ref _startedRunId) == id;
            }
        }
        public bool IsRunning {
            get { lock (_sync) return _process != null && !_process.HasExited; }
        }

        /// The most recent Xray exit code, or null before any exit / while still running.
        public int? LastExitCode { get { lock (_sync) return _lastExitCode; } }

        /// The current core instance process id, or null when it is not running.
        public int? Pid {
            get { lock (_sync) {
                if (_process == null) return null;
                try { return _process.Id; } catch (InvalidOperationException) { return null; }
            } }
        }

        /// Starts Xray with stdout and stderr both redirected into the shared
        /// bounded core-log writer and into this run's own buffer.
        public void Start(string coreExePath, string configPath, string coreLogPath, int ownerEpoch = 0) {
            lock (_sync) {
                if (_process != null && !_process.HasExited)
                    throw new InvalidOperationException("Core is already running");
                _stopRequested = false;
                _lastExitCode = null;
                // Bumped before the pumps are created, so they capture the new id.
                _runId++;
                _ownerEpoch = ownerEpoch;
                if (_stdoutPump != null) {
                    // A pump not finished within 250 ms is disposed and given another 250 ms; if
                    // it still runs, Start throws IOException before launching anything.
                    if (!_stdoutPump.Wait(250)) _stdoutPump.Dispose();
                    if (!_stdoutPump.Wait(250)) throw new IOException("Previous core stdout pipe has not stopped");
                    _stdoutPump = null;
                }
                if (_stderrPump != null) {
                    if (!_stderrPump.Wait(250)) _stderrPump.Dispose();
                    if (!_stderrPump.Wait(250)) throw new IOException("Previous core stderr pipe has not stopped");
                    _stderrPump = null;
                }
                // Only after both previous-run pipes have stopped. An owned orphan
                // is stopped instead of blocking the new run.
                StopOwnedOrphans(coreExePath);
                // Taken before the new process can write, so every byte past this offset belongs
                // to this run or a later one.
                _runLogOffset = LogLength(coreLogPath);
                _runLogPath = coreLogPath;
                // 2621440 bytes is 2.5 MiB. Both pumps write into this one shared writer.
                _log = BoundedLogWriter.Shared(coreLogPath, 2621440, 3);
                var runBuffer = _runBuffer = new BoundedRunLogBuffer();
                try {
                    var process = _process = new Process {
                        StartInfo = RedirectedStartInfo(coreExePath, "run -c \"" + configPath + "\""),
                        EnableRaisingEvents = true
                    };
                    // Subscribed, with EnableRaisingEvents already set, before Start, so even an
                    // immediate exit reaches OnProcessExited.
                    process.Exited += OnProcessExited;
                    process.Start();
                    // Captured so this run's lines keep its id even after a later Start increments
                    // _runId.
                    var invocationRunId = _runId;
                    _stdoutPump = new NativeLogPump(process.StandardOutput.BaseStream, _log,
                        OutputObserver(runBuffer, new CoreOutputLineSplitter(), invocationRunId, RaiseOutputLine));
                    _stderrPump = new NativeLogPump(process.StandardError.BaseStream, _log,
                        OutputObserver(runBuffer, new CoreOutputLineSplitter(), invocationRunId, RaiseOutputLine));
                    _stdoutPump.Start();
                    _stderrPump.Start();
                } catch {
                    // Clearing _process lets the next Start through; the original exception still
                    // reaches the caller.
                    if (_stdoutPump != null) _stdoutPump.Dispose();
                    if (_stderrPump != null) _stderrPump.Dispose();
                    _process = null;
                    throw;
                }
            }
        }

        /// Marks the current run as a requested stop before the core is stopped,
        /// so its exit is not reported as a failure.
        public void MarkStopping() {
            lock (_sync) _stopRequested = true;
        }

        /// <summary>
        /// Sets the stop flag under the lock but kills and waits outside it, so the exit handler,
        /// which needs _sync, is never held up by this wait.
        /// </summary>
        public void Stop(int waitMs = 5000) {
            Process p;
            lock (_sync) {
                p = _process;
                _stopRequested = true;
            }
            if (p == null) return;
            try {
                if (!p.HasExited) {
                    // An InvalidOperationException, as when the process is gone by the time Kill
                    // runs, is ignored.
                    p.Kill();
                    p.WaitForExit(waitMs);
                }
            } catch (InvalidOperationException) { }
        }

        /// A core child left behind by a crash of this program can still hold its
        /// ports and adapter. Stops such owned orphans and reports whether anything
        /// changed.
        public static bool KillOrphans() {
            // Passes no expected executable path to the sweep.
            return StopOwnedOrphans(null).Changed;
        }

        public static OwnedProcessStopResult StopOwnedOrphans(
            string expectedExecutablePath) {
            return StopOwnedOrphans(expectedExecutablePath, OrphanForceWaitMs);
        }

        public static OwnedProcessStopResult StopOwnedOrphans(
            string expectedExecutablePath,
            int forceWaitMs) {
            var result = new OwnedProcessStopResult();
            OwnedProcessSweep.StopInto(
                result, CoreExeName, expectedExecutablePath, null, forceWaitMs);
            // When the process inventory fails, every process with the core's image name is
            // killed, owned or not.
            if (result.InventoryFailed) {
                result.NameFallbackKilled = KillByImageName(CoreExeName);
            }
            // Logged on every call, whether or not anything was stopped.
            CoreLog.Write("core_orphan_cleanup " + result.Summary() +
                (result.InventoryFailed
                    ? " fallback=name killed=" + (result.NameFallbackKilled ? "yes" : "no")
                    : ""));
            return result;
        }

        /// Force-kills every process with the given image name. CreateNoWindow keeps
        /// taskkill from flashing a console; its output is drained and discarded.
        public static bool KillByImageName(string imageName) {
            // A quote would close the quoted /IM argument early, so such names, and empty ones,
            // are refused.
            if (string.IsNullOrEmpty(imageName) || imageName.IndexOf('"') >= 0) return false;
            try {
                using (var p = new Process()) {
                    p.StartInfo = new ProcessStartInfo {
                        FileName = SystemTool("taskkill.exe"),
                        Arguments = "/F /IM \"" + imageName + "\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    };
                    // Both pipes are read asynchronously and discarded, so taskkill cannot stall
                    // on a full output buffer.
                    p.OutputDataReceived += DiscardLine;
                    p.ErrorDataReceived += DiscardLine;
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // After 5 s taskkill itself is killed and the call reports false.
                    if (!p.WaitForExit(5000)) {
                        try { p.Kill(); } catch (InvalidOperationException) { }
                        return false;
                    }
                    return p.ExitCode == 0;
                }
            } catch (Win32Exception) {
                return false;
            } catch (IOException) {
                return false;
            }
        }

        static void DiscardLine(object sender, DataReceivedEventArgs e) { }

        /// <summary>
        /// Prefers the copy in the system directory; if it is absent or the check throws, the bare
        /// name is left to the normal search.
        /// </summary>
        static string SystemTool(string executable) {
            try {
                var path = Path.Combine(Environment.SystemDirectory, executable);
                return File.Exists(path) ? path : executable;
            } catch (Exception) {
                return executable;
            }
        }

        /// Hard cap on the bytes one bounded read takes.
        const long ReadLogByteCap = 2 * 1024 * 1024;

        /// Best-effort reader for diagnostics. Never throws: a missing log just means
        /// there is nothing to report. Reads at most maxChars*MaxBytesPerChar bytes
        /// from the end of the file and returns at most maxChars characters.
        public static string ReadLogTail(string coreLogPath, int maxChars = 16384) {
            try {
                // Every failure path returns an empty string, never null.
                if (maxChars <= 0) return string.Empty;
                if (!File.Exists(coreLogPath)) return string.Empty;
                // Example: the default 16384 characters allow a 65536-byte window.
                long cap = (long)maxChars * MaxBytesPerChar;
                using (var file = new FileStream(coreLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    bool bounded = file.Length > cap;
                    if (bounded) file.Seek(-cap, SeekOrigin.End);
                    using (var reader = new StreamReader(file, LogEncoding)) {
                        var text = ReadTextBounded(reader, maxChars);
                        // A byte window that starts mid-file starts mid-line; drop
                        // everything up to the first line break.
                        if (bounded) {
                            int boundary = text.IndexOf('\n');
                            // With no line break, or only one at the very end, the text is kept
                            // whole rather than emptied.
                            if (boundary >= 0 && boundary + 1 < text.Length)
                                text = text.Substring(boundary + 1);
                        }
                        // Repair runs before the final trim because it can shorten lines.
                        text = RepairLegacyLog(text);
                        return text.Length <= maxChars
                            ? text : text.Substring(text.Length - maxChars);
                    }
                }
            } catch (IOException) {
                return string.Empty;
            } catch (UnauthorizedAccessException) {
                return string.Empty;
            } catch (SecurityException) {
                return string.Empty;
            }
        }

        /// The current run's own lines, newest last and at most maxChars. Prefers
        /// the run's in-memory buffer; falls back to the log file from the run's
        /// start offset, or null when there is no such offset.
        public string ReadRunLogTail(int maxChars = 16384) {
            BoundedRunLogBuffer runBuffer;
            long offset;
            string path;
            lock (_sync) {
                runBuffer = _runBuffer;
            }
            // A run buffer wins even after its run has exited.
            if (runBuffer != null) return runBuffer.Snapshot(maxChars);
            lock (_sync) {
                offset = _runLogOffset;
                path = _runLogPath;
            }
            // null means there is no offset to read from; an empty string means the file is
            // missing or unreadable.
            if (offset < 0 || string.IsNullOrEmpty(path) || maxChars <= 0) return null;
            try {
                if (!File.Exists(path)) return string.Empty;
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    // A file now shorter than the offset is read from its start.
                    if (offset > file.Length) offset = 0;
                    file.Seek(offset, SeekOrigin.Begin);
                    using (var reader = new StreamReader(file, LogEncoding)) {
                        var text = ReadTextBounded(reader, maxChars);
                        return text.Length <= maxChars
                            ? text : text.Substring(text.Length - maxChars);
                    }
                }
            } catch (IOException) {
                return string.Empty;
            } catch (UnauthorizedAccessException) {
                return string.Empty;
            } catch (SecurityException) {
                return string.Empty;
            }
        }

        /// Core log length right now, 0 when there is no file yet, or -1 when the
        /// path is empty or cannot be read. A start does not clear the log, so the
        /// offset taken just before a start is where that run's own lines begin.
        public static long LogLength(string coreLogPath) {
            try {
                if (string.IsNullOrEmpty(coreLogPath)) return -1;
                var info = new FileInfo(coreLogPath);
                return info.Exists ? info.Length : 0;
            } catch (IOException) {
                return -1;
            } catch (UnauthorizedAccessException) {
                return -1;
            } catch (SecurityException) {
                return -1;
            }
        }

        /// Everything from offset (at most maxChars), or the plain tail when
        /// there is no offset. A run's own lines that outgrew the read budget keep
        /// their newest part, followed by a truncation marker.
        public static string ReadLogFrom(string coreLogPath, long offset, int maxChars) {
            // A negative offset, such as -1 from LogLength, falls back to the plain tail read.
            if (offset < 0) return ReadLogTail(coreLogPath, maxChars);
            if (string.IsNullOrEmpty(coreLogPath) || maxChars <= 0) return string.Empty;
            try {
                if (!File.Exists(coreLogPath)) return string.Empty;
                using (var file = new FileStream(coreLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    if (offset > file.Length) offset = 0;
                    // Example: maxChars 16384 gives 65536 bytes; the 2 MiB cap takes over above
                    // 524288 characters.
                    long byteCap = Math.Min(ReadLogByteCap, (long)maxChars * MaxBytesPerChar);
                    bool capped = file.Length - offset > byteCap;
                    // When the run's bytes exceed the cap, only the newest byteCap bytes are read
                    // and the start of the run is lost.
                    file.Seek(capped ? file.Length - byteCap : offset, SeekOrigin.Begin);
                    using (var reader = new StreamReader(file, LogEncoding)) {
                        var text = ReadTextBounded(reader, maxChars);
                        // Room is reserved for the marker so the result never exceeds maxChars.
                        // Example: maxChars 100 keeps 68 characters plus the 32-character marker;
                        // below 32, only a cut-down marker is returned.
                        int keep = Math.Max(0, maxChars - (capped ? TailTruncatedMarker.Length : 0));
                        return (text.Length <= keep ? text : text.Substring(text.Length - keep))
                            + (capped ? TailTruncatedMarker.Substring(0,
                                  Math.Min(TailTruncatedMarker.Length, maxChars)) : "");
                    }
                }
            } catch (IOException) {
                return string.Empty;
            } catch (UnauthorizedAccessException) {
                return string.Empty;
            } catch (SecurityException) {
                return string.Empty;
            }
        }

        static string ReadTextBounded(StreamReader reader, int maxChars) {
            // The limit counts characters but is sized from the byte budget, so up to four times
            // maxChars characters come back and callers trim them. Example: maxChars 16384 reads
            // at most 65536 characters in 8192-character chunks. At least one character is always
            // allowed.
            int hardMax = (int)Math.Min(ReadLogByteCap,
                Math.Max(1L, (long)maxChars * MaxBytesPerChar));
            char[] chunk = new char[Math.Min(8192, hardMax)];
            var sb = new StringBuilder();
            while (sb.Length < hardMax) {
                int n = reader.Read(chunk, 0, Math.Min(chunk.Length, hardMax - sb.Length));
                if (n == 0) break;
                sb.Append(chunk, 0, n);
            }
            return sb.ToString();
        }

        /// The redirected, windowless UTF-8 launch used for the core.
        public static ProcessStartInfo RedirectedStartInfo(string exePath, string arguments) {
            // WorkingDirectory is the executable's folder, so relative paths the core opens
            // resolve there. Both pipes decode as UTF-8 without a BOM.
            return new ProcessStartInfo {
                FileName = exePath,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = LogEncoding,
                StandardErrorEncoding = LogEncoding
            };
        }

        /// An older core log may hold UTF-8 text that was decoded with the legacy
        /// code page. Each line that has exactly that shape is decoded again as
        /// UTF-8; every other line passes through untouched.
        public static string RepairLegacyLog(string text) {
            // If the legacy code page is UTF-8 itself, there is nothing to undo.
            if (string.IsNullOrEmpty(text)
                || LegacyOutputEncoding.CodePage == LogEncoding.CodePage) return text;
            // ASCII text is identical in both encodings.
            if (IsPlainAscii(text)) return text;
            var sb = new StringBuilder(text.Length);
            int start = 0;
            while (true) {
                // Splits on '\n' only; a '\r' stays part of its line.
                int nl = text.IndexOf('\n', start);
                int end = nl < 0 ? text.Length : nl;
                sb.Append(RepairLine(text.Substring(start, end - start)));
                if (nl < 0) break;
                sb.Append('\n');
                start = nl + 1;
            }
            return sb.ToString();
        }

        static string RepairLine(string line) {
            if (line.Length == 0 || IsPlainAscii(line)) return line;
            byte[] legacyBytes;
            try {
                legacyBytes = LegacyOutputEncoding.GetBytes(line);
                // Only a line that round-trips through the legacy code page can be
                // mis-decoded UTF-8.
                if (!LegacyOutputEncoding.GetString(legacyBytes).Equals(
                        line, StringComparison.Ordinal)) return line;
            } catch (ArgumentException) {
                return line;
            }
            // The legacy bytes must themselves be well-formed UTF-8.
            if (!IsValidUtf8(legacyBytes)) return line;
            string utf8 = LogEncoding.GetString(legacyBytes);
            // A real repair folds each multi-byte sequence into one character, so the line must
            // shrink. Example: if two 2-byte sequences had each become two legacy characters, the
            // line shrinks by 2, the least accepted; a single one is left alone.
            if (line.Length - utf8.Length < 2) return line;
            for (int i = 0; i < utf8.Length; i++) {
                char c = utf8[i];
                // A replacement character or a C1 control (U+0080 to U+009F) in the result is
                // taken as a failed repair.
                if (c == '\uFFFD' || (c >= 0x80 && c <= 0x9F)) return line;
            }
            return utf8;
        }

        static bool IsPlainAscii(string text) {
            for (int i = 0; i < text.Length; i++) if (text[i] > 0x7F) return false;
            return true;
        }

        static bool IsValidUtf8(byte[] bytes) {
            int i = 0;
            while (i < bytes.Length) {
                int b0 = bytes[i];
                if (b0 < 0x80) { i++; continue; }
                int expected, codePoint, minimum;
                // C0 and C1 lead bytes can only start overlong forms and F5 and above exceed
                // U+10FFFF, so those and stray continuation bytes fail.
                if (b0 >= 0xC2 && b0 <= 0xDF) { expected = 1; codePoint = b0 & 0x1F; minimum = 0x80; }
                else if (b0 >= 0xE0 && b0 <= 0xEF) { expected = 2; codePoint = b0 & 0x0F; minimum = 0x800; }
                else if (b0 >= 0xF0 && b0 <= 0xF4) { expected = 3; codePoint = b0 & 0x07; minimum = 0x10000; }
                else return false;
                // All continuation bytes must lie inside the array. Example: a C3 lead as the last
                // byte fails.
                if (i + expected >= bytes.Length) return false;
                for (int k = 1; k <= expected; k++) {
                    int b = bytes[i + k];
                    if ((b & 0xC0) != 0x80) return false;
                    codePoint = (codePoint << 6) | (b & 0x3F);
                }
                // Rejects overlong forms, values past U+10FFFF, and surrogates.
                if (codePoint < minimum || codePoint > 0x10FFFF || (codePoint >= 0xD800 && codePoint <= 0xDFFF)) return false;
                i += expected + 1;
            }
            return true;
        }

        /// Feeds pumped output bytes into the run's buffer and, line by line, into
        /// the sink tagged with the run id.
        internal static Action<byte[], int> OutputObserver(
            BoundedRunLogBuffer runBuffer, CoreOutputLineSplitter splitter,
            long runId, Action<long, string> sink) {
            return delegate(byte[] bytes, int count) {
                // Raw bytes reach the run buffer even when no line sink is given.
                if (runBuffer != null) runBuffer.Add(bytes, count);
                if (sink == null) return;
                // One try per line, so a throwing handler does not skip the other
                // buffered lines.
                foreach (string line in splitter.Add(bytes, count)) {
                    try { sink(runId, line); } catch (Exception) { }
                }
            };
        }

        void RaiseOutputLine(long runId, string line) {
            NoteStartedLine(runId, line);
            var handler = OutputLine;
            if (handler != null) handler(runId, line);
        }

        /// <summary>
        /// Only moves _startedRunId forward: the loop ends once the stored id is at least runId or
        /// the swap succeeds, so a late ready line from an older run never overwrites a newer one.
        /// </summary>
        internal void NoteStartedLine(long runId, string line) {
            if (!CoreReadyReport.IsStartedLine(line)) return;
            long observed;
            do {
                observed = Interlocked.Read(ref _startedRunId);
            } while (runId > observed &&
                     Interlocked.CompareExchange(
                         ref _startedRunId, runId, observed) != observed);
        }

        void OnProcessExited(object sender, EventArgs e) {
            bool wasRequested;
            // Ignore the exit of a process that is no longer the current one.
            ProcessExitSnapshot snapshot;
            NativeLogPump stdoutPump;
            NativeLogPump stderrPump;
            BoundedRunLogBuffer runBuffer;
            lock (_sync) {
                if (!ReferenceEquals(sender, _process)) return;
                // ExitCode can throw; the snapshot then carries null.
                try { _lastExitCode = ((Process) sender).ExitCode; } catch (InvalidOperationException) { _lastExitCode = null; }
                wasRequested = _stopRequested;
                snapshot = new ProcessExitSnapshot(
                    _runId, _ownerEpoch, wasRequested, _lastExitCode, null);
                stdoutPump = _stdoutPump; stderrPump = _stderrPump; runBuffer = _runBuffer;
                // Cleared under the lock, so IsRunning turns false before the handlers below run.
                _process = null;
            }
            // A pipe may still hold this process's last lines; give both pumps a
            // moment to drain before taking the run's tail.
            bool drained = (stdoutPump == null || stdoutPump.Wait(250))
                & (stderrPump == null || stderrPump.Wait(250));
            // Rebuilt outside the lock with the run's tail, up to 16000 characters. The & above
            // does not short-circuit, so both pumps get their wait; if either misses it, a
            // drain_pending marker is appended.
            snapshot = new ProcessExitSnapshot(snapshot.RunId, snapshot.OwnerEpoch,
                snapshot.Requested,
                snapshot.ExitCode,
                (runBuffer == null ? string.Empty : runBuffer.Snapshot(16000))
                + (drained ? string.Empty : "\ncore_tail_truncated drain_pending=1\n"));
            // ExitedDetailed always precedes Exited for the same exit.
            var detailed = ExitedDetailed; if (detailed != null) detailed(snapshot);
            var handler = Exited;
            if (handler != null) handler(wasRequested);
        }

        public void Dispose() {
            // Kills the core first so its pipes close before the pumps are disposed.
            Stop(5000);
            lock (_sync) {
                // Flush waits at most 250 ms.
                if (_log != null) _log.Flush(250);
                if (_stdoutPump != null) _stdoutPump.Dispose();
                if (_stderrPump != null) _stderrPump.Dispose();
            }
        }
    }
}
