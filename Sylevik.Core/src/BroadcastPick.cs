namespace Sylevik.Core
{
    /// <summary>
    /// What keeps a broadcast off the screen right now. Each method names the first thing that
    /// holds it (the word goes into the log), or null when nothing does.
    /// </summary>
    public static class BroadcastPick
    {
        // The home banner spot is lent to the connect flow while a connect error shows, and to the
        // first connect, whose progress the user must see.
        public static string HomeBannerHeldBy(bool connectError, bool firstConnect, bool locationNotice)
        {
            if (connectError) return "error";
            if (firstConnect) return "first_connect";
            if (locationNotice) return "location";
            return null;
        }

        // A modal never covers another dialog, an update install, the offer screen, a payment in
        // progress or its form, the first connect, or a screen that must stay on top.
        public static string ModalBlocker(bool dialogOpen, bool installInFlight, bool offerFormOpen,
            bool updatePrompt, bool paymentOutstanding, bool paymentFormOpen, bool firstConnect, bool routeFree)
        {
            if (dialogOpen) return "dialog";
            if (installInFlight) return "install";
            if (offerFormOpen) return "offer";
            if (updatePrompt) return "update";
            if (paymentOutstanding) return "payment";
            if (paymentFormOpen) return "payment_form";
            if (firstConnect) return "first_connect";
            if (!routeFree) return "route";
            return null;
        }
    }
}
