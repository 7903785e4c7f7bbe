namespace Sylevik.Core
{
    /// <summary>
    /// One automatic reconnect after "the subscription is still being issued": armed with the
    /// error card shown and the revision seen at the failure, it fires once when the heartbeat
    /// reports another revision while that same card is still up.
    /// </summary>
    public sealed class SubscriptionRevisionRetry
    {
        private readonly object _sync = new object();
        private bool _armed;
        private int _cardRevision;
        private int? _revAtFailure;

        /// <summary>Arms for the card; false when it was already armed for the same card.</summary>
        public bool Arm(int cardRevision, int? revAtFailure)
        {
            lock (_sync)
            {
                if (_armed && _cardRevision == cardRevision) return false;
                _armed = true;
                _cardRevision = cardRevision;
                _revAtFailure = revAtFailure;
                return true;
            }
        }

        public void Disarm()
        {
            lock (_sync) _armed = false;
        }

        /// <summary>True once, when the armed card still shows an error and the revision moved on.</summary>
        public bool ShouldRetry(bool inError, int cardRevision, int subRev)
        {
            lock (_sync)
            {
                if (!_armed) return false;
                if (!inError || cardRevision != _cardRevision)
                {
                    // The card is gone: the user or another attempt moved on.
                    _armed = false;
                    return false;
                }
                bool moved = _revAtFailure.HasValue ? subRev != _revAtFailure.Value : subRev > 0;
                if (!moved || subRev == 0) return false;
                _armed = false;
                return true;
            }
        }
    }
}
