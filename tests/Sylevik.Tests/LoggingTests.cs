/*
 * Covers the logging stack piece by piece: the size-bounded file writer and its tail reader, and
 * the published log stream with its gate, masking and loop throttle. It also covers the repeat
 * gate, the core log pipeline in its normal, backlog and stats modes, crash signatures, the setup
 * log extractor and the wire tail cutter. Several of these keep static state, so the tests that
 * touch it reset it in finally blocks or use keys of their own. File tests work in a per-test
 * temporary folder made in the constructor and deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sylevik-log-" + Guid.NewGuid().ToString("N"));

        public LoggingTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        [Fact]
        public void WriterRollsAtItsSizeAndKeepsItsFiles()
        {
            string path = Path.Combine(_dir, "app.log");
            // With these arguments the test expects the log to roll once it passes 4096 bytes and
            // to keep just one older file, path.1.
            BoundedLogWriter writer = new BoundedLogWriter(path, 4096, 2, 1048576, 256);
            // Each line is about a thousand bytes, so the ten writes come to roughly ten kilobytes
            // and force several rolls; the index prefix makes each line distinct for the tail
            // check.
            string line = new string('x', 1000);
            for (int i = 0; i < 10; i++)
            {
                // Each write must be accepted and flushed before the next, so the sizes checked
                // afterwards are settled.
                Assert.True(writer.TryWriteLine(i + line));
                Assert.True(writer.Flush(5000));
            }
            // Only one rolled file exists, with nothing kept past .1, and the live file stays
            // within the limit.
            Assert.True(File.Exists(path + ".1"));
            Assert.False(File.Exists(path + ".2"));
            Assert.True(new FileInfo(path).Length <= 4096);
            // The tail reader sees the newest lines, oldest first.
            List<string> tail = LogTail.ReadLastLines(path, 2);
            Assert.Equal(new[] { "8" + line, "9" + line }, tail);
            // A missing file gives null, not an empty list.
            Assert.Null(LogTail.ReadLastLines(Path.Combine(_dir, "missing.log"), 5));
        }

        [Fact]
        public void StreamSendsCleanedLinesOnlyWhenAllowedAndThrottlesLoops()
        {
            List<string> sent = new List<string>();
            bool allowed = false;
            // The stream sends through the given sink only while the gate function returns true;
            // allowed is flipped below to open it.
            AppLogStream.Configure(sent.Add, () => allowed, null);
            try
            {
                // With the gate closed the line is dropped rather than held, so it never arrives
                // after the gate opens, as Single below shows.
                AppLogStream.Publish("hidden line");
                Assert.Empty(sent);
                allowed = true;
                AppLogStream.Publish("login ok user@mail.example key vless://abc@host:443?pbk=xyz");
                // A null line is ignored, so only the masked login line is sent.
                AppLogStream.Publish(null);
                Assert.Single(sent);
                // The mail address and the link with its scheme must be masked out of the sent
                // text.
                Assert.DoesNotContain("user@mail.example", sent[0]);
                Assert.DoesNotContain("vless://", sent[0]);

                AppLogStream.SetLoopThrottle(true);
                // With the throttle on, a hundred quick lines must fit the per-minute cap,
                // counting the line already in the list.
                for (int i = 0; i < 100; i++) AppLogStream.Publish("reconnect " + i);
                Assert.True(sent.Count <= AppLogStream.LoopLinesPerMinute);
            }
            finally
            {
                // The stream is static, so the throttle and the sink are reset for other tests.
                AppLogStream.SetLoopThrottle(false);
                AppLogStream.Configure(null, null, null);
            }
        }

        [Fact]
        public void RepeatGateLetsChangedLinesThroughAndHoldsRepeats()
        {
            // The gate is static and keyed per caller, so this key is unique to the test. The same
            // text at 2000 is held as a repeat and new text passes. The same text passes again
            // once DefaultRepeatMs has gone by since it was last sent.
            Assert.True(WireRepeatLogGate.ShouldSendToWire("gate-t1", "a", 1000));
            Assert.False(WireRepeatLogGate.ShouldSendToWire("gate-t1", "a", 2000));
            Assert.True(WireRepeatLogGate.ShouldSendToWire("gate-t1", "b", 3000));
            Assert.True(WireRepeatLogGate.ShouldSendToWire("gate-t1", "b", 3000 + WireRepeatLogGate.DefaultRepeatMs));
        }

        [Fact]
        public void CorePipelineMasksSecretsAndDestinationsAndDropsInventory()
        {
            // The levers are global; resetting gives the default mode before the pipeline reads
            // them.
            CoreLogLevers.Reset();
            List<string> sent = new List<string>();
            bool debug = true;
            // As the tests toggle them, the second function is the debug grant and the third the
            // backlog switch; accepted lines go to sent.
            CoreLogPipeline pipeline = new CoreLogPipeline(sent.Add, () => debug, () => false, () => 1000);
            // Run 1 is prepared with the node host to keep and a secret to mask; lines tagged with
            // another run number are treated as stale.
            pipeline.PrepareRun(new CoreLogRunContext
            {
                Node = "de1.node.example",
                KeepHosts = new List<string> { "de1.node.example" },
                KeepIps = new List<string>(),
                Secrets = new List<string> { "11111111-2222-4333-8444-555555555555" },
                Variant = "reality",
            });
            // Of these five lines only the first two pass. The secret is replaced, and the foreign
            // host is masked while the kept node stays. The process path line is dropped, the run
            // 0 line is stale, and the last line comes after the debug grant is withdrawn.
            pipeline.OnXrayLine(1, "2026/01/01 10:00:00 [Warning] user 11111111-2222-4333-8444-555555555555 rejected");
            pipeline.OnXrayLine(1, "2026/01/01 10:00:01 [Warning] failed to dial tcp:shop.private.example:443 via de1.node.example");
            pipeline.OnXrayLine(1, "2026/01/01 10:00:02 [Info] found process path: C:\\Apps\\game.exe");
            pipeline.OnXrayLine(0, "2026/01/01 10:00:03 [Error] an older run");
            debug = false;
            pipeline.OnXrayLine(1, "2026/01/01 10:00:04 [Error] without the grant");

            Assert.Equal(2, sent.Count);
            Assert.Contains("<secret>", sent[0]);
            Assert.DoesNotContain("11111111-2222", sent[0]);
            Assert.Contains("<host>", sent[1]);
            Assert.Contains("de1.node.example", sent[1]);
        }

        [Fact]
        public void CorePipelineHoldsOrdinaryLinesInBacklogAndSendsOnlyCountsInStatsMode()
        {
            CoreLogLevers.Reset();
            List<string> sent = new List<string>();
            bool backlog = true;
            // With backlog on, the Info line is held back and only the Error passes, formatted as
            // a level word and the message.
            CoreLogPipeline pipeline = new CoreLogPipeline(sent.Add, () => true, () => backlog, () => 1000);
            pipeline.OnXrayLine(1, "2026/01/01 10:00:00 [Info] started");
            pipeline.OnXrayLine(1, "2026/01/01 10:00:01 [Error] failed");
            Assert.Single(sent);
            Assert.Contains("ERROR failed", sent[0]);
            // Ending the run reports how many lines were withheld and why, here one line for
            // backlog.
            pipeline.EndRun(1);
            Assert.Contains(sent, line => line.StartsWith("core_log_dropped n=1", StringComparison.Ordinal) && line.Contains("backlog=1"));

            try
            {
                // Stats mode sends no lines while the run lasts; EndRun then emits one summary
                // with the line count, the warnings and zero sent.
                CoreLogLevers.Apply(CoreLogMode.Stats, null);
                sent.Clear();
                backlog = false;
                pipeline.OnXrayLine(2, "2026/01/01 10:01:00 [Warning] slow");
                Assert.Empty(sent);
                pipeline.EndRun(2);
                Assert.Equal(new[] { "core_log_stats lines=1 warn=1 sent=0 mode=stats" }, sent);
            }
            finally
            {
                // Reset again so later tests see the default mode.
                CoreLogLevers.Reset();
            }
        }

        [Fact]
        public void CrashSignatureIgnoresAddressesAndNeedsAPanic()
        {
            // Two panic traces that differ only in hex addresses and goroutine numbers must give
            // the same signature, and the signature keeps the top frame's function name.
            string a = "panic: runtime error: invalid memory address 0xc000123\ngoroutine 17 [running]:\n"
                + "github.com/x/core.(*Dialer).Dial(0xc0001, 0x2)\n\tpath/dialer.go:88 +0x1f\nmain.run()\n";
            string b = a.Replace("0xc000123", "0xc999").Replace("goroutine 17", "goroutine 3");
            Assert.Equal(CrashSignature.Build(a), CrashSignature.Build(b));
            Assert.Contains("github.com/x/core.(*Dialer).Dial", CrashSignature.Build(a));
            // Text without a panic gives no signature.
            Assert.Null(CrashSignature.Build("core exited with code 1"));
        }

        [Fact]
        public void SetupApiExtractKeepsRecentSectionsWithTheirErrors()
        {
            // The 09:00 section starts before this time and the 10:01 section after it, so only
            // the second counts as recent.
            DateTime since = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Local);
            string text = ">>>  [Device Install - ROOT\\NET\\0000]\r\n>>>  Section start 2026/01/01 09:00:00.000\r\n!!!  old failure\r\n<<<  Section end 2026/01/01 09:00:01.000\r\n"
                + ">>>  [Device Install - ROOT\\NET\\0001]\r\n>>>  Section start 2026/01/01 10:01:00.000\r\n     dvi: fine\r\n!!!  dvi: install failed\r\n<<<  Section end 2026/01/01 10:01:02.000\r\n<<<  [Exit status: FAILURE(0xe0000219)]\r\n";
            SetupApiLog.Stats stats;
            // Five lines come back, all from the recent section with its failure line, while stats
            // still counts both sections seen.
            IList<string> lines = SetupApiLog.Extract(text, since, 3, 60, out stats);
            Assert.Equal(5, lines.Count);
            Assert.Contains("!!!  dvi: install failed", lines);
            Assert.DoesNotContain("!!!  old failure", lines);
            Assert.Equal(2, stats.Sections);
            Assert.Equal(1, stats.Recent);
        }

        [Fact]
        public void WireTailKeepsTheEndCutToWidth()
        {
            // Lines are cut into pieces of width 10 and only the last 3 pieces are kept: the
            // 25-character line yields 10, 10 and 5, so first and the empty line fall outside.
            List<string> tail = WireLines.PrepareTail(new[] { "first", "", new string('a', 25) }, 10, 3);
            Assert.Equal(new[] { "aaaaaaaaaa", "aaaaaaaaaa", "aaaaa" }, tail);
        }
    }
}
