using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// How the payment page is to be opened (PaymentPageOpen.PlanFor): the kind of plan, the
    /// launches to try in order, and for the log the default browser and the one chosen instead
    /// of it (null when the default is used).
    /// </summary>
    public sealed class PaymentOpenPlan
    {
        public PaymentOpenPlan(PaymentOpenPlanKind kind, List<BrowserLaunch> attempts, string defaultBrowser, string chosenBrowser)
        {
            Kind = kind;
            Attempts = attempts ?? new List<BrowserLaunch>();
            DefaultBrowser = defaultBrowser;
            ChosenBrowser = chosenBrowser;
        }

        public PaymentOpenPlanKind Kind { get; private set; }

        public List<BrowserLaunch> Attempts { get; private set; }

        public string DefaultBrowser { get; private set; }

        public string ChosenBrowser { get; private set; }
    }
}
