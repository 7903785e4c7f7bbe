/*
 * Holds the data for one row of the plan facts block as plain fields with empty defaults; the
 * subtitle is kept in three parts that Sub joins and HasSub checks.
 */
using System;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>Строка блока услуг плана: значок, название с заметкой, показания и полоска использования.</summary>
    internal sealed class PlanFactRowModel
    {
        public string Id = string.Empty;
        public LineIcons.Glyph Glyph;
        public string Title = string.Empty;
        public string TitleNote = string.Empty;
        public string SubPrefix = string.Empty;
        public string SubBold = string.Empty;
        public string SubSuffix = string.Empty;
        public string Action = string.Empty;

        public double? Bar;
        public bool Capsule;
        public PillTone Tone;

        /// <summary>
        /// True when any part is non-empty; this relies on the parts being non-null, as their
        /// initializers leave them.
        /// </summary>
        public bool HasSub { get { return SubPrefix.Length + SubBold.Length + SubSuffix.Length > 0; } }

        public string Sub { get { return SubPrefix + SubBold + SubSuffix; } }
    }
}
