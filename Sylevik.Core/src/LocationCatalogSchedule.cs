using System;

namespace Sylevik.Core
{
    /// <summary>
    /// When the location catalog is fetched again. A fetch is due at once for a new session,
    /// otherwise after RefreshInterval (OpenInterval while the picker asks), and after a failure
    /// not before the failure backoff. Due records the fetch it allows, so a caller that never
    /// reports back is still throttled.
    /// </summary>
    public sealed class LocationCatalogSchedule
    {
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan OpenInterval = TimeSpan.FromMinutes(1);

        // Waits after 1, 2, 3… failures in a row; the last one repeats.
        private static readonly TimeSpan[] FailureBackoff =
        {
            TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15),
        };

        private bool _started;
        private string _token;
        private DateTime _startedUtc;
        private DateTime _failedUtc;
        private int _failures;

        /// <summary>True when a fetch was started before under another session token.</summary>
        public bool SessionChanged(string token)
        {
            return _started && !string.Equals(Normalize(token), _token, StringComparison.Ordinal);
        }

        public bool Due(string token, DateTime nowUtc, bool open)
        {
            if (_started && !SessionChanged(token))
            {
                if (_failures > 0 && nowUtc - _failedUtc < Backoff(_failures))
                {
                    return false;
                }
                if (nowUtc - _startedUtc < (open ? OpenInterval : RefreshInterval))
                {
                    return false;
                }
            }
            else if (_started)
            {
                // A new session starts with a clean failure count.
                _failures = 0;
            }
            _started = true;
            _token = Normalize(token);
            _startedUtc = nowUtc;
            return true;
        }

        /// <summary>
        /// Whether an answer fetched under fetchedToken belongs to the session now current. An
        /// accepted answer clears the failure count.
        /// </summary>
        public bool Accept(string fetchedToken, string currentToken, DateTime nowUtc)
        {
            if (!string.Equals(Normalize(fetchedToken), Normalize(currentToken), StringComparison.Ordinal))
            {
                return false;
            }
            _failures = 0;
            return true;
        }

        /// <summary>A failure under another session than the last fetch is not counted.</summary>
        public void NoteFailure(string token, DateTime nowUtc)
        {
            if (SessionChanged(token))
            {
                return;
            }
            _failures++;
            _failedUtc = nowUtc;
        }

        private static TimeSpan Backoff(int failures)
        {
            return FailureBackoff[Math.Min(failures, FailureBackoff.Length) - 1];
        }

        private static string Normalize(string token)
        {
            // No token and an empty token are the same signed-out session.
            return string.IsNullOrEmpty(token) ? string.Empty : token;
        }
    }
}
