using System;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Фаза «только что оплатили»: отметка подтверждения с экрана оплаты,
    /// момент зачтённой оплаты и окно активации подписки. NoteScreenConfirmed
    /// делает проверку и установку отметок одной операцией под замком; окно
    /// активации открывается с причиной «payment» уже вне замка.
    /// </summary>
    internal sealed class PaymentSettleState
    {
        /// <summary>
        /// Both ticks are read and written only under _sync. The activation window is always called
        /// outside the lock.
        /// </summary>
        private readonly SubscriptionActivationWindow _activation;
        private int? _screenConfirmedTick;
        private int? _settledTick;           // совершившийся факт оплаты
        private readonly object _sync = new object();

        public PaymentSettleState(SubscriptionActivationWindow activation)
        {
            if (activation == null) throw new ArgumentNullException("activation");
            _activation = activation;
        }

        public SubscriptionActivationWindow Activation { get { return _activation; } }

        public bool JustSettled(int nowTick)
        {
            lock (_sync) { return PaymentRefreshPolicy.JustSettled(_settledTick, nowTick); }
        }

        public int? SettledTick
        {
            get { lock (_sync) { return _settledTick; } }
        }

        /// <summary>
        /// If a payment was already settled recently, this returns null, so a repeated confirmation
        /// from the payment screen does not reopen the activation window.
        /// </summary>
        public string NoteScreenConfirmed(int nowTick)
        {
            lock (_sync)
            {
                if (PaymentRefreshPolicy.JustSettled(_settledTick, nowTick)) return null;
                // Confirmation and settlement are marked together, in the same lock as the check,
                // so a concurrent Settle sees both ticks or neither.
                _screenConfirmedTick = nowTick;
                _settledTick = nowTick;
            }
            return _activation.Open(nowTick, "payment");
        }

        public bool ScreenConfirmed(int nowTick)
        {
            lock (_sync) { return ScreenConfirmedLocked(nowTick); }
        }

        private bool ScreenConfirmedLocked(int nowTick)
        {
            return PaymentRefreshPolicy.WithinTicks(_screenConfirmedTick, nowTick, PaymentRefreshPolicy.OutstandingWindow);
        }

        /// <returns>
        /// true — оплата зачтена; windowLine — строка, возвращённая Open, если окно
        /// активации пришлось открыть заново, иначе null.
        /// </returns>
        public bool Settle(bool transitionSettled, bool hadOutstanding, AccountState now, int nowTick, out string windowLine)
        {
            windowLine = null;
            lock (_sync)
            {
                // The screen confirmation is read under the same lock that clears it, so it cannot
                // expire or be cleared between the check and the write.
                bool screen = ScreenConfirmedLocked(nowTick);
                // A confirmed transition settles on its own. Otherwise the account state must show
                // the payment as a fact, given that it was outstanding or confirmed on screen.
                if (!transitionSettled && !PaymentRefreshPolicy.SettledByFact(hadOutstanding || screen, now)) return false;
                // Consuming the confirmation means it cannot settle a second, later payment.
                _screenConfirmedTick = null;
                _settledTick = nowTick;
            }
            // The window is reopened only if it is closed or was opened for another reason, so an
            // open "payment" window is not restarted.
            if (!_activation.IsOpen(nowTick) || !string.Equals(_activation.Reason, "payment", StringComparison.Ordinal))
                windowLine = _activation.Open(nowTick, "payment");
            return true;
        }

        public void Reset()
        {
            // Ticks are cleared before the window is closed, and the window is closed outside the
            // lock, like Open.
            lock (_sync) { _screenConfirmedTick = null; _settledTick = null; }
            _activation.Close();
        }
    }
}
