using System;
using Sylevik.App.Clock;
using Xunit;

namespace Sylevik.Tests
{
    public class ClockTests
    {
        private static readonly DateTime Build = new DateTime(2026, 8, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void ClockFarBehindIsReported()
        {
            ClockCheck check = ClockHealth.Check(new DateTime(2010, 1, 3, 4, 17, 0, DateTimeKind.Utc), Build, null);
            Assert.True(check.Broken);
            Assert.Equal(ClockVerdict.BeforeBuild, check.Verdict);
            Assert.Equal(Build, check.ReferenceUtc);
            // Hours behind are time zones and drift, not a broken clock.
            Assert.False(ClockHealth.Check(Build.AddHours(-10), Build, null).Broken);
            Assert.Equal(ClockVerdict.WentBackwards, ClockHealth.Check(Build.AddDays(10), Build, Build.AddDays(40)).Verdict);
            Assert.False(ClockHealth.Check(Build.AddDays(50), Build, Build.AddDays(40)).Broken);
        }

        private sealed class FakeOps : ISystemClockOps
        {
            public DateTime Clock = new DateTime(2010, 1, 3, 0, 0, 0, DateTimeKind.Utc);
            public DateTime Network = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
            public bool ServiceWorks;
            public DateTime NowUtc() { return Clock; }
            public bool EnableTimeService() { return ServiceWorks; }
            public bool ResyncWithTimeService() { if (ServiceWorks) Clock = Network; return ServiceWorks; }
            public DateTime FetchNetworkTimeUtc() { return Network; }
            public bool SetSystemTimeUtc(DateTime utc) { Clock = utc; return true; }
        }

        [Fact]
        public void RepairTriesTheTimeServiceThenSetsTheNetworkTime()
        {
            ClockCheck check = ClockHealth.Check(new DateTime(2010, 1, 3, 0, 0, 0, DateTimeKind.Utc), Build, null);
            ClockRepairResult byService = new ClockRepair(new FakeOps { ServiceWorks = true }, check).Run();
            Assert.Equal(ClockRepairOutcome.RepairedByTimeService, byService.Outcome);

            var ops = new FakeOps();
            ClockRepairResult byNetwork = new ClockRepair(ops, check).Run();
            Assert.Equal(ClockRepairOutcome.RepairedByNetworkDate, byNetwork.Outcome);
            Assert.Equal(ops.Network, byNetwork.ClockAfterUtc);
            Assert.Contains(byNetwork.Log, line => line.StartsWith("time_service enable=fail"));

            ClockRepairResult failed = new ClockRepair(new FakeOps { Network = DateTime.MinValue }, check).Run();
            Assert.False(failed.Repaired);
        }
    }
}
