using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // The status tile of a list with nothing in it (no payments, no plans, an empty bypass
    // list): the G2StatusTile with an optional action button under its text. It scales by its
    // own handle, so it is made without an owner.
    internal sealed class EmptyState : G2StatusTile
    {
        private Action _onAction;

        public EmptyState()
        {
            Name = "emptyState";
        }

        // The action button once SetAction has made it (null before).
        public FlatButton Action { get; private set; }

        // Shows a button with text under the body; a click runs onAction (nothing when null).
        public void SetAction(string text, Action onAction)
        {
            _onAction = onAction;
            if (Action == null)
            {
                Action = new FlatButton { Kind = FlatButtonKind.Primary };
                Action.Click += delegate
                {
                    Action run = _onAction;
                    if (run != null) run();
                };
                Footer = Action;
            }
            Action.Text = text ?? string.Empty;
            int w = TextRenderer.MeasureText(Action.Text, Action.Font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
            Action.Size = new Size(Dpi.ToLayout(this, w) + G2.S(this, 20) * 2, G2.S(this, 36));
        }
    }
}
