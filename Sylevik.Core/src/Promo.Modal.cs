/*
 * Models a promo modal made of content blocks and buttons. ActionButtons picks out the first two
 * buttons whose action does not close the modal. IsEmpty builds on that to report a modal with no
 * title, no blocks and no such buttons.
 */
namespace Sylevik.Core
{
    using System.Collections.Generic;

    public sealed class PromoBlock
    {
        public PromoBlockKind Kind;
        public string Text;
        public string Title;
        public PromoLink Link;
        public int? N;
        public System.Collections.Generic.List<PromoSpan> Spans =
            new System.Collections.Generic.List<PromoSpan>();
        public System.Collections.Generic.List<System.Collections.Generic.List<PromoSpan>> Items =
            new System.Collections.Generic.List<System.Collections.Generic.List<PromoSpan>>();
    }

    public sealed class PromoButton
    {
        public string Label;
        public PromoAction Action;

        public int Index;
        public bool Primary;
    }

    public sealed class PromoModal
    {
        public string Title;

        public System.Collections.Generic.List<PromoBlock> Blocks =
            new System.Collections.Generic.List<PromoBlock>();
        public System.Collections.Generic.List<PromoButton> Buttons =
            new System.Collections.Generic.List<PromoButton>();

        /// <summary>
        /// Rebuilt on each get, in the order of Buttons. A third or later non-close button is left
        /// out, so a modal with three such buttons yields only the first two.
        /// </summary>
        public System.Collections.Generic.List<PromoButton> ActionButtons
        {
            get
            {
                var A = new System.Collections.Generic.List<PromoButton>();
                foreach (var b in this.Buttons)
                    if (!b.Action.Close && A.Count < 2) A.Add(b);
                return A;
            }
        }

        public bool IsEmpty
        {
            // Close-only buttons don't count here, so a modal whose only button closes it is still
            // empty.
            get { return this.Title == null && this.Blocks.Count == 0 && this.ActionButtons.Count == 0; }
        }
    }
}
