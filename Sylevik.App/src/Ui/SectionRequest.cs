using System;

namespace Sylevik.App.Ui
{
    // A screen's request that the main window open another section (billing, a legal text, the
    // plans …). Made only through the factories, so a Legal request always carries its kind.
    internal sealed class SectionRequest : EventArgs
    {
        private SectionRequest(SectionRequestKind kind, LegalKind legalKind)
        {
            Kind = kind;
            LegalKind = legalKind;
        }

        public SectionRequestKind Kind { get; private set; }

        // Which legal text a Legal request opens (ignored for the other kinds).
        public LegalKind LegalKind { get; private set; }

        public static SectionRequest Of(SectionRequestKind kind)
        {
            return new SectionRequest(kind, default(LegalKind));
        }

        public static SectionRequest Legal(LegalKind kind)
        {
            return new SectionRequest(SectionRequestKind.Legal, kind);
        }

        public static SectionRequest Telegram
        {
            get { return Of(SectionRequestKind.Telegram); }
        }
    }
}
