/*
 * Contract for a telemetry event store: configure it per owner scope, append and load events,
 * acknowledge or discard them by id, and save a pause time; it is disposable, so callers release
 * it.
 */
using System;
using System.Collections.Generic;

namespace Sylevik.Core {
    public interface ITelemetryOutbox : IDisposable {
        /// <summary>
        /// debugEpoch and consentEpoch default to null, so callers may omit them.
        /// </summary>
        bool Configure(string ownerScope, bool enabled, bool debugAllowed, bool invalidate,
            string debugEpoch = null, string consentEpoch = null);
        IList<TelemetryStoredEvent> Load();
        bool Append(TelemetryStoredEvent record);
        bool Acknowledge(IList<string> ids);
        bool Discard(IList<string> ids, TelemetryDropReason reason);
        bool SavePause(DateTime untilUtc);
        DateTime PauseUntilUtc { get; }
        long OccupiedBytes { get; }
        long Dropped { get; }
        TelemetryDropCounters DropCounts { get; }
    }
}
