using System;

namespace Sylevik.Core
{
    /// <summary>
    /// Fetches the key certificate and the signed release for this device, verifies both and keeps the saved update
    /// state's floors moving forward.
    /// </summary>
    public sealed class SignedUpdateChannel
    {
        private readonly TrialApi _api;
        private readonly ReleaseTrust _trust;
        private readonly Action<string> _log;

        public SignedUpdateChannel(TrialApi api, ReleaseTrust trust, Action<string> log)
        {
            if (api == null) throw new ArgumentNullException("api");
            _api = api;
            // A null trust falls back to the production roots, not to an unconfigured trust.
            _trust = trust ?? ReleaseTrust.Production;
            // A null log becomes a no-op, so the calls below need no null check.
            _log = log ?? delegate { };
        }

        /// <summary>Whether this build has its root keys provisioned at all.</summary>
        public bool Provisioned { get { return _trust.IsConfigured; } }

        /// <summary>
        /// Fetch and verify whatever release is published for this device.
        ///
        /// Null means no release this device should take; `error` says why when there is a reason to report.
        /// </summary>
        public SignedReleaseCheck Check(ReleaseContext context, out string error)
        {
            error = null;
            if (context == null) throw new ArgumentNullException("context");

            if (!Provisioned)
            {
                error = "корневые ключи не вшиты";
                return null;
            }

            // The state is loaded before any network call. When it is not trusted, its floors
            // cannot be relied on and the check stops.
            UpdateState state = UpdateState.Load();
            if (!state.IsTrusted) { error = "состояние обновлений повреждено"; return null; }

            string blob = _api.GetUpdateKeyCertificate();
            if (string.IsNullOrEmpty(blob)) { error = "сервер не отдал сертификат ключей"; return null; }

            // The key epoch before the certificate is accepted, so an advance can be persisted.
            int epochBefore = state.KeyEpoch;
            // The verifier may raise state.KeyEpoch in place, which is why the earlier value was
            // captured.
            KeyCertificate keys = ReleaseVerifier.VerifyKeyCertificate(blob, _trust, state, out error);
            if (keys == null) return null;
            // The epoch advanced: persisted even when no release comes back below.
            if (state.KeyEpoch > epochBefore) TrySave(state);

            string blobDocument = _api.GetSignedRelease(context.Build, context.Arch, context.Channel, context.CurrentVersion);
            if (string.IsNullOrEmpty(blobDocument))
                // No release published for this device.
                return null;

            ReleaseDocument release = ReleaseVerifier.VerifyRelease(blobDocument, keys, context, state, out error);
            if (release == null) return null;
            // An expired release is only logged. It is still returned and may still raise the
            // floor.
            if (release.Expired) _log("signed update: документ релиза просрочен");

            // Only an accepted release may move the release floor.
            if (state.RaiseMinSeq(release.Seq)) TrySave(state);

            // Both saves above only log their failures. A release can therefore be returned while
            // its raised floor is not yet on disk.
            return new SignedReleaseCheck(release, keys);
        }

        /// <summary>Persisting is best-effort: a failure is logged and the check goes on.</summary>
        private void TrySave(UpdateState state)
        {
            // Every exception is caught, so a failed save never aborts the check.
            try { state.Save(); }
            catch (Exception ex) { _log("signed update: не удалось сохранить состояние: " + ex.Message); }
        }
    }
}
