using System;
using Sylevik.App;
using Sylevik.App.Ui;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class PlanStripTests
    {
        // A used-up quota turns the strip to the traffic-out kind, which blocks the dial until the
        // reset and gives the rail its buy chip: "Докупить" on a paid plan, "Купить" on a trial.
        [Theory]
        [InlineData("active", "Докупить")]
        [InlineData("trial", "Купить")]
        public void UsedUpTrafficBlocksTheDialUntilTheReset(string status, string chip)
        {
            DateTime reset = DateTime.UtcNow.AddDays(10);
            var account = new AccountState
            {
                Status = status, DaysLeft = 20, PlanTitle = "Стандарт",
                TrafficLimitGb = 1, TrafficUsedBytes = 2L * 1024 * 1024 * 1024,
                TrafficResetAt = reset.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            };

            PlanStripModel model = PlanStripPolicy.For(account, "a@b.example", false);

            Assert.True(model.TrafficEmpty);
            Assert.StartsWith("Лимит", model.Subtitle);
            Assert.True(HomeCenterPolicy.TrafficOutBlocksConnect(model.Kind, reset, DateTime.UtcNow));
            Assert.False(HomeCenterPolicy.TrafficOutBlocksConnect(model.Kind, reset, reset.AddSeconds(1)));
            Assert.Equal(chip, SideNavPolicy.PlansChipFor(model.Kind, false));
        }
    }
}
