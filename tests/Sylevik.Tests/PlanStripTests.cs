using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App;
using Sylevik.App.Ui;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    [Collection(FormsCollection.Name)]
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

        // The traffic-out dialog's «Докупить» opens the plans screen in upgrade mode: its packages
        // must arrive and be shown.
        [Fact]
        public void UpgradeModeShowsTheServersTopupPackages()
        {
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            using (var server = new ListenerServer(seen => seen.PathAndQuery == "/app/v1/topups"
                ? ListenerServer.Json(200, "{\"topups\":[{\"code\":\"traffic_10\",\"title\":\"10 ГБ\",\"gb\":10,\"priceRub\":150}]}")
                : ListenerServer.Json(200, "{}")))
            using (MainForm form = MainForm.CreateForPreview("active"))
            {
                typeof(MainForm).GetField("_demo", hidden).SetValue(form, false);
                var billing = new BillingApi(server.BaseUrl, "dev-1", "legacy/1.4.132", 5000);
                billing.GetTopups();   // warm, as the running program's connection is
                typeof(MainForm).GetField("_billing", hidden).SetValue(form, billing);
                form.Show();
                // The offer lock stops the window thread in the showcase offer, after the mode is
                // applied and before the screen gets its window, until a request sent that early
                // is answered, as it can be in the running program.
                object offerGate = typeof(MainForm).GetField("_offerGate", hidden).GetValue(form);
                var held = new ManualResetEvent(false);
                new Thread(() =>
                {
                    lock (offerGate)
                    {
                        held.Set();
                        for (int waited = 0; waited < 3000; waited += 50)
                        {
                            lock (server.Requests) if (server.Requests.Count > 1) break;
                            Thread.Sleep(50);
                        }
                        Thread.Sleep(500);
                    }
                }).Start();
                held.WaitOne();
                typeof(MainForm).GetMethod("OnPlanAction", hidden).Invoke(form, new object[] { PlanCtaAction.Topup });
                PaymentForm plans = (PaymentForm)typeof(MainForm).GetField("_paymentForm", hidden).GetValue(form);
                Label message = (Label)typeof(PaymentForm).GetField("_topupMessage", hidden).GetValue(plans);
                for (int waited = 0; message.Text != string.Empty && waited < 20000; waited += 50)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.Equal(string.Empty, message.Text);
                Assert.Single((System.Collections.IEnumerable)typeof(PaymentForm).GetField("_topups", hidden).GetValue(plans));
            }
        }
    }
}
