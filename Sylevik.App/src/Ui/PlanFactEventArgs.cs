/*
 * Event data that carries a PlanFact and a capsule flag, both set once in the constructor and
 * read-only to handlers.
 */
using System;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    internal sealed class PlanFactEventArgs : EventArgs
    {
        public PlanFactEventArgs(PlanFact fact, bool capsule)
        {
            Fact = fact;
            Capsule = capsule;
        }

        public PlanFact Fact { get; private set; }
        public bool Capsule { get; private set; }
    }
}
