/*
 * Lets only one installer launch per version proceed at a time, and blocks relaunching the same
 * version for ten minutes after a hold. All state sits under one lock. A different version always
 * replaces the current one.
 */
using System;

namespace Sylevik.Core
{
    public sealed class InstallerLaunchLatch
    {
        public const int WindowMs = 600000;

        private readonly object _sync = new object();

        private string _version;

        private int _sinceTick;

        private bool _inFlight;

        public bool TryAcquire(string version, int nowTick)
        {
            string requested = version ?? string.Empty;
            lock (_sync)
            {
                if (_version != null
                    && string.Equals(_version, requested, StringComparison.Ordinal))
                {
                    if (_inFlight)
                    {
                        return false;
                    }

                    // Unchecked subtraction keeps the elapsed time right across tick wraparound. A
                    // negative result, with nowTick before the stored tick, counts as expired and
                    // lets the launch through.
                    int elapsed = unchecked(nowTick - _sinceTick);
                    if (elapsed >= 0 && elapsed < WindowMs)
                    {
                        return false;
                    }
                }

                _version = requested;
                _sinceTick = nowTick;
                _inFlight = true;
                return true;
            }
        }

        /// <summary>
        /// Only a matching version clears the latch, which lets the next TryAcquire for that
        /// version succeed at once.
        /// </summary>
        public void Release(string version)
        {
            lock (_sync)
            {
                if (_version != null
                    && string.Equals(_version, version ?? string.Empty, StringComparison.Ordinal))
                {
                    _version = null;
                    _inFlight = false;
                }
            }
        }

        /// <summary>
        /// Keeps the version but ends the in-flight state and restarts the window at nowTick, so
        /// that version is refused for WindowMs.
        /// </summary>
        public void Hold(string version, int nowTick)
        {
            lock (_sync)
            {
                if (_version != null
                    && string.Equals(_version, version ?? string.Empty, StringComparison.Ordinal))
                {
                    _sinceTick = nowTick;
                    _inFlight = false;
                }
            }
        }

        public static bool ShouldHoldAfterLaunch(bool noProcessHandle, int? exitCode, bool installerRunning)
        {
            return noProcessHandle || (!exitCode.HasValue && installerRunning);
        }
    }
}
