namespace Sylevik.App.Ui
{
    // What one subscription-term card shows: the term's title, price figure (with the old price
    // struck through and a per-month suffix), a line under it, and its saving.
    internal sealed class TermCardModel
    {
        // The plan's period code ("1m", "12m" …), used to find the period again when picked.
        public string Code { get; set; }
        public int Months { get; set; }
        public string Title { get; set; }
        public string Figure { get; set; }
        public string Suffix { get; set; }
        public string Strike { get; set; }
        public string Sub { get; set; }
        // 0 shows no saving pill.
        public int SavingPercent { get; set; }
        public bool Selected { get; set; }
        // A locked term is shown but cannot be picked.
        public bool Locked { get; set; }
    }
}
