/*
 * Holds the promo preview hooks, shared static values and, above all, the small state holders that
 * carry one connect attempt from start to a verified session. ConnectAttempt holds one attempt and
 * its epoch. FailoverPass holds one failover circle over the node list and points back to its
 * attempt. NodeTry holds one node's try and points back to its pass. The address-step holders
 * point back to a NodeTry. Every holder reaches the form by walking that chain back to
 * attempt.form, and it reads and writes the form's fields directly. Staleness is always judged by
 * passing the attempt's epoch to form.IsStale, so work from a superseded attempt returns early
 * instead of touching the UI or session state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, Ui.ITrayHost
    {
        /// <summary>
        /// Consumes the pending preview action once. "xmenu" runs the promo close click. "modal"
        /// and "modal-hover" open the promo tile only when at least one promo is visible, and the
        /// hover flag is true only for "modal-hover". Null or any other value does nothing.
        /// </summary>
        void RunPromoPreviewAction()
        {
            // A disposed form returns before the pending action is read, so the action stays set.
            if (IsDisposed) return;
            // The action is read and cleared together, so a second call without a new action does
            // nothing.
            var a = _promoPreviewAction; _promoPreviewAction = null;
            if (a == "xmenu") OnPromoCloseClick();
            else if (a == "modal" || a == "modal-hover")
                if (_promoVisible.Count > 0) { _promoPreviewHover = (a == "modal-hover"); OnPromoTileClick(); }
        }
        internal ToolStripDropDown PromoMenuForPreview { get { return _promoMenu; } }
        /// <summary>
        /// Converts the close-menu point into an offset from the form's location. For example, a
        /// point at (500, 300) with the form at (100, 50) gives (400, 250).
        /// </summary>
        internal Point PromoMenuOffsetForPreview
        {
            get { var p = _sideNav.Promo.CloseMenuPoint(); return new Point(p.X - Location.X, p.Y - Location.Y); }
        }
        /// <summary>
        /// False until the side navigation exists, so it can be read before the layout is built.
        /// </summary>
        internal bool PromoTileShown { get { return _sideNav != null && _sideNav.PromoShown; } }
        internal bool PromoServiceShown { get { return _promoServiceShown; } }

        /// <summary>
        /// Age limit of six hours, kept under the installer-artifact freshness name.
        /// </summary>
        static readonly TimeSpan InstallerArtifactFreshness = TimeSpan.FromHours(6);
        /// <summary>
        /// The status text is replaced only while the state is still Disconnected, so an attempt
        /// already under way keeps its own status.
        /// </summary>
        void ShowProxyRestoredStatus() { if (_state == ConnectionState.Disconnected) SetState(ConnectionState.Disconnected, "Отключено. Старые настройки прокси сняты — интернет работает"); }
        static readonly object UplinkReadGate = new object();
        /// <summary>
        /// Computed once when the type initialises, by passing DefaultClientWidth through
        /// StageWidthFor.
        /// </summary>
        internal static readonly int DefaultStageWidth = StageWidthFor(DefaultClientWidth);
        static readonly Font[] HeadlineFonts = new[] { Ui.Brand.FontStatus, Ui.Brand.FontWordmark, Ui.Brand.FontTitle, Ui.Brand.FontBody };
        /// <summary>
        /// The ru-RU culture is looked up once and shared.
        /// </summary>
        static readonly System.Globalization.CultureInfo RussianCulture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        static readonly object EvidenceSync = new object();

        /// <summary>Telegram brand colour (#26a5e4).</summary>
        internal static readonly Color TelegramBlue = Color.FromArgb(38, 165, 228);
        /// <summary>
        /// Two slot names, "device2" and "site", in that order.
        /// </summary>
        internal static readonly string[] DocRowSlots = new[] { "device2", "site" };
        /// <summary>
        /// 96 is the standard Windows DPI for 100% scaling. The field is a mutable static, so a
        /// change affects every reader.
        /// </summary>
        internal static int PreviewDpi = 96;
        /// <summary>
        /// Gap of thirty minutes, kept under the promo-shown name.
        /// </summary>
        static readonly TimeSpan PromoShownGap = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Holds one log file read in full as lines, with its path, byte size, last write time in
        /// UTC and an ownership flag.
        /// </summary>
        sealed class InnoLogFile
        {
            public List<string> Lines;
            public string Path;
            public long Size;
            public DateTime ModifiedUtc;
            public bool Own;
        }

        /// <summary>
        /// Both members start as empty objects, so a new instance never holds null for either one.
        /// </summary>
        internal sealed class CrashSurroundings
        {
            public ForeignVpnPresence.Verdict OtherVpn = new ForeignVpnPresence.Verdict();
            public ForeignSoftware.Snapshot Software = new ForeignSoftware.Snapshot();
        }

        /// <summary>
        /// Ties a chat action request to the connection mode it targets, with a WinForms timer as
        /// its watchdog.
        /// </summary>
        sealed class ChatActionPending
        {
            public ChatActionRequest Request;
            public ConnectionMode Target;
            public System.Windows.Forms.Timer Watchdog;
        }

        /// <summary>
        /// The keys are only meaningful together with the epoch they were recorded for.
        /// </summary>
        sealed class SubstituteAvoid
        {
            public int Epoch;            // the epoch these keys belong to
            public ICollection<string> Keys;
        }

        /// <summary>
        /// Seed data for a fast check: the epoch, the candidate profiles, the previously used link
        /// and a flag for whether the check runs inside a persistence series.
        /// </summary>
        sealed class FastCheckSeed
        {
            public int Epoch;
            public List<VlessLink> Profiles;
            public VlessLink Previous;
            public bool InPersist;
        }

        /// <summary>
        /// Pairs a host with an address and records the epoch it was learned in.
        /// </summary>
        sealed class NodeAddressHint
        {
            public string Host, Address;
            public int Epoch;
        }

        /// <summary>
        /// Gen and Epoch are kept separately, so a session can be matched against both counters.
        /// </summary>
        sealed class NodeAddressSession
        {
            public int Gen;
            public int Epoch;
            public VlessLink Link;
            public ICollection<string> Live;
            public bool FullTunnel;
            public int UplinkIndex;
            public string Reason;
            public string Target;
        }

        /// <summary>
        /// A value type whose default has Has false, so calling Restore on an unfilled snapshot
        /// writes nothing.
        /// </summary>
        struct SilentAttemptSnapshot
        {
            public bool Has;
            public string Version;
            public DateTime? AtUtc;
            public int Count;

            /// <summary>
            /// Reads the three silent-update settings. If any read throws, Has becomes false and
            /// the values already read are ignored by Restore.
            /// </summary>
            public static SilentAttemptSnapshot Capture()
            {
                var saved = new SilentAttemptSnapshot { Has = true };
                try
                {
                    saved.Version = AppSettings.SilentUpdateAttemptVersion;
                    saved.AtUtc = AppSettings.SilentUpdateAttemptAtUtc;
                    saved.Count = AppSettings.SilentUpdateAttemptCount;
                }
                catch (Exception)
                {
                    // No snapshot = no rollback.
                    saved.Has = false;
                }
                return saved;
            }

            /// <summary>
            /// Writes the captured values back. A failure is logged with only the exception type
            /// name and is not rethrown, so the caller continues.
            /// </summary>
            public void Restore()
            {
                if (!Has) return;
                try
                {
                    AppSettings.SilentUpdateAttemptVersion = Version;
                    AppSettings.SilentUpdateAttemptAtUtc = AtUtc;
                    AppSettings.SilentUpdateAttemptCount = Count;
                }
                catch (Exception ex)
                {
                    AppLog.Write("silent_attempt_restore_fail " + ex.GetType().Name);
                }
            }
        }


        /// <summary>
        /// Adapter from ITelegramProxyMemory to AppSettings that keeps no state of its own. Every
        /// get and set goes straight to the settings.
        /// </summary>
        sealed class TelegramProxyMemory : ITelegramProxyMemory
        {
            public int Port
            {
                get { return AppSettings.TelegramProxyPort; }
                set { AppSettings.TelegramProxyPort = value; }
            }

            public int ProbeLeft
            {
                get { return AppSettings.TelegramProxyProbeLeft; }
                set { AppSettings.TelegramProxyProbeLeft = value; }
            }

            /// <summary>
            /// Read-only. It is true only when the remembered presence parses to a non-null value
            /// that reports an install.
            /// </summary>
            public bool TelegramSeen
            {
                get
                {
                    // Only a remembered install counts.
                    var p = TelegramPresence.FromRemembered(AppSettings.TelegramSeen);
                    return p != null && p.Installed;
                }
            }
        }

        /// <summary>
        /// Describes one section window: its form, the size it should take, an action to run
        /// afterwards and an id.
        /// </summary>
        sealed class LiveSection
        {
            public Form Form;
            public Size Desired;
            public Action After;
            public string Id;
        }

        // State shared by the steps of one connect attempt.
        sealed class ConnectAttempt
        {
            /// <summary>
            /// Back-reference used by every helper below. All phase marks and teardown steps act on
            /// this form.
            /// </summary>
            public MainForm form;
            /// <summary>
            /// Identifies this attempt. Each IsStale* method returns form.IsStale(epoch).
            /// </summary>
            public int epoch;
            /// <summary>
            /// These three stale fields start from the subscription fetch, and RefreshCircle
            /// overwrites them when a fresh catalogue arrives.
            /// </summary>
            public bool subStale;
            public string subStaleReason;
            public int subStaleAge;
            public string subUrl;
            public bool fromCache;
            /// <summary>
            /// Environment.TickCount when the attempt began. FinishConnect subtracts it from the
            /// current tick to report the connect duration.
            /// </summary>
            public int attemptTick;
            public bool fullTunnelRequested;
            /// <summary>
            /// Phase marks only set the diagnostic phase string. In this document they are account,
            /// subscription, config, core_start, core_ready and verify.
            /// </summary>
            public void MarkAccountPhase() { form._connectPhaseForDiag = "account"; }
            public void MarkSubscriptionPhase() { form._connectPhaseForDiag = "subscription"; }
            /// <summary>
            /// The three IsStale* methods run the same check and differ only in where they are
            /// called.
            /// </summary>
            public bool IsStaleBeforeStart() { return form.IsStale(epoch); }
            /// <summary>
            /// Order matters here. A running core is stopped first, then the system proxy is
            /// restored, then the tunnel is detached. The overlap check between these steps only
            /// logs; it never blocks.
            /// </summary>
            public void ResetForAttempt()
            {
                if (form._core.IsRunning) form.StopCore();
                form.RestoreSystemProxy("attempt-start");
                // A volatile read, so a sequence value written on another thread is seen as it
                // currently stands.
                int tok_attachOld = Thread.VolatileRead(ref form._tunAttachSeq);
                // A nonzero sequence that differs from this epoch means an earlier attach is still
                // recorded. For example, old 7 with new 9 logs "seq_old=7 seq_new=9".
                if (tok_attachOld != 0 && tok_attachOld != epoch)
                    AppLog.Write("tun_attach_overlap seq_old=" + tok_attachOld.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " seq_new=" + epoch.ToString(System.Globalization.CultureInfo.InvariantCulture));
                form.DetachTunnel();
            }
            public void MarkConfigPhase() { form._connectPhaseForDiag = "config"; }
            public void MarkCoreStartPhase() { form._connectPhaseForDiag = "core_start"; }
            public void MarkCoreReadyPhase() { form._connectPhaseForDiag = "core_ready"; }
            public void MarkVerifyPhase() { form._connectPhaseForDiag = "verify"; }
            public bool IsStaleDuringVerify() { return form.IsStale(epoch); }
            public bool IsStaleAfterVerify() { return form.IsStale(epoch); }
            /// <summary>
            /// Teardown after every node in the circle has failed. Any exception from StopCore is
            /// swallowed, so the proxy restore after it still runs.
            /// </summary>
            public void TearDownExhaustedCircle()
            {
                form.DetachTunnel();
                try { form.StopCore(); } catch (Exception) { }
                form.RestoreSystemProxy("circle-exhausted");
            }
            public void StartNoInternetWait() { form.StartNoInternetWait(); }
            /// <summary>
            /// Only sets a form flag. Whatever acts on it reads _allNodesFailedStop later.
            /// </summary>
            public void StopAfterAllNodesFailed() { form._allNodesFailedStop = true; }
            public void MarkTunSuspectAllFailed()
            {
                form.MarkTunSuspect("all_nodes_failed");
            }
            /// <summary>
            /// Stores the name of the NoInternet verdict as the last connect verdict.
            /// </summary>
            public void RecordNoInternetVerdict() { form._lastConnectVerdict = VerifyPolicy.VerdictName(VerifyVerdict.NoInternet); }
            public void ClearTunSuspect() { form.ClearTunSuspect(); }
            public void ArmBrowserProxyGuard() { form.ArmProxyGuard("browser"); }
            public void ReconnectForServerBypass() { form.ReconnectForServerBypass("server_during_connect"); }
        }
        // State shared by the failover circle of one connect attempt.
        sealed class FailoverPass
        {
            /// <summary>
            /// Crash and resume fields are filled by TakeCrashHandoff from the form at the start of
            /// a pass.
            /// </summary>
            public bool crashedDuringConnect;
            public CoreFailKind crashKind;
            public bool resumeCircle;
            public ICollection<string> resumeTriedKeys;
            public bool loopCircleNext;
            public List<VlessLink> profiles;
            public string profilesLocation;
            public AttemptAddresses addresses;
            /// <summary>
            /// Start tick of the circle. Recheck and stale-address times are added to it, so
            /// CircleElapsed leaves them out. Example: start 1000, a recheck of 300 moves it to
            /// 1300, and at tick 5000 the elapsed time is 3700 instead of 4000.
            /// </summary>
            public int circleStartTick;
            public NodeAddressBurnGuard staleGuard;
            public VerdictTally tally;
            public int realityInvalidSteps;
            public bool circleDnsOnly;
            public VerdictTally causes;
            public FailoverPolicy failover;
            public int keySeenS;
            public SharedFailureDetector sharedFailure;
            public bool servedAuto;
            public IList<VlessLink> bodyProfiles;
            public FailoverCircle circle;
            public bool wasAutoReconnect;
            public string connectSource;
            public MainForm.ConnectAttempt attempt;
            /// <summary>
            /// Moves the crash and resume hand-off from the form into this pass, then resets each
            /// form field. The hand-off is therefore consumed once, and a later pass sees defaults
            /// unless something sets the fields again.
            /// </summary>
            public void TakeCrashHandoff()
            {
                crashedDuringConnect = attempt.form._crashedDuringConnect;
                crashKind = attempt.form._crashKind;
                attempt.form._crashedDuringConnect = false;
                attempt.form._crashKind = CoreFailKind.Unknown;
                resumeCircle = attempt.form._resumeCircleFromNextNode;
                attempt.form._resumeCircleFromNextNode = false;
                resumeTriedKeys = attempt.form._resumeTriedKeys;
                attempt.form._resumeTriedKeys = null;
                loopCircleNext = attempt.form._loopCircleFromNextNode;
                attempt.form._loopCircleFromNextNode = false;
            }
            /// <summary>
            /// Resolution is capped at 5000 and uses the late-step system result held for this host
            /// as its fallback input.
            /// </summary>
            public NodeAddressResult ResolveNodeAddress(string host) { return NodeAddressLookup.ResolveCapped(host, 5000, addresses.LateStepSystem(host)); }
            /// <summary>
            /// With the default unchecked int arithmetic, this difference stays correct when
            /// TickCount wraps.
            /// </summary>
            public int CircleElapsed() { return System.Environment.TickCount - circleStartTick; }
            public IList<VlessLink> CurrentProfiles() { return profiles; }
            /// <summary>
            /// Refetches the subscription after the circle is exhausted. There is nothing to
            /// refetch without a URL. A fetch that throws or returns an activating reply counts as
            /// no result. A stale attempt, an unsupported reply or an empty catalogue ends the
            /// circle. A usable reply updates the cache and stale fields, and the failover policy
            /// decides whether the circle restarts with the new list.
            /// </summary>
            public CircleRefresh RefreshCircle()
            {
                if (string.IsNullOrEmpty(attempt.subUrl)) return CircleRefresh.Unchanged;
                AppLog.Write("failover_refresh: circle exhausted, refetching subscription");
                SubscriptionResult fresh = null;
                try { fresh = attempt.form._subscription.Fetch(attempt.subUrl); }
                catch (Exception ex) { AppLog.Write("failover_refresh_fail " + ex.GetType().Name + ": " + ex.Message); }
                // An activating reply is never a catalogue to refresh from.
                if (fresh != null && fresh.Activating)
                {
                    AppLog.Write("failover_refresh_fail activating " + Sylevik.Core.SubscriptionActivation.OutcomeWord(fresh.HttpStatus));
                    fresh = null;
                }
                // An attempt that went stale during the fetch aborts here.
                if (attempt.form.IsStale(attempt.epoch)) return CircleRefresh.Ended;
                if (fresh != null && attempt.form.ReportUnsupportedSubscription(attempt.epoch, fresh))
                    return CircleRefresh.Ended;
                // A reply with zero profiles is reported as a stub, and the circle ends instead of
                // looping over nothing.
                if (fresh != null && fresh.Profiles.Count == 0)
                {
                    attempt.form.FailForStub(attempt.epoch, fresh);
                    return CircleRefresh.Ended;
                }
                if (fresh != null)
                {
                    attempt.form.NoteSubscriptionLocation(fresh);
                    SubscriptionCacheStore.Save(attempt.subUrl, fresh.Profiles, attempt.form._account, fresh);
                    KeySeenStore.Note(attempt.subUrl, DateTime.UtcNow);
                    attempt.subStale = fresh.Stale;
                    attempt.subStaleReason = fresh.StaleReason;
                    attempt.subStaleAge = fresh.StaleAgeS;
                    // Recomputed after KeySeenStore.Note, so it counts from this refresh.
                    keySeenS = KeySeenStore.SecondsSince(attempt.subUrl, DateTime.UtcNow);
                }
                // Receives null when the fetch produced nothing. Fresh is read only on a true
                // result, so this branch depends on RegisterRefresh returning false for a null
                // list.
                if (failover.RegisterRefresh(fresh == null ? null : fresh.Profiles))
                {
                    // The circle walks only the buildable links, while bodyProfiles keeps the full
                    // reply list.
                    profiles = new List<VlessLink>(XrayTransport.SelectBuildable(fresh.Profiles).Links);
                    profilesLocation = MainForm.LinksLocationOf(fresh);
                    servedAuto = MainForm.ServedAutoInstead(fresh);
                    bodyProfiles = fresh.Profiles;
                    // Fast check is reseeded for this epoch with the new list and no previous
                    // link.
                    attempt.form.EnsureFastCheck(attempt.epoch, profiles, null);
                    return CircleRefresh.Changed;
                }
                return CircleRefresh.Unchanged;
            }
            /// <summary>
            /// Validates a failover decision before the next node is tried. It returns false and
            /// stops the circle when no subscription URL is set and the account status counts as
            /// ended. Otherwise it updates the hint and logs the next node.
            /// </summary>
            public bool AcceptDecision(CircleDecision decided)
            {
                // A key whose account has ended stops the circle.
                AccountState guardAm = attempt.form._account;
                // The ended-account guard applies only when AppSettings has no subscription URL
                // and an account state exists.
                if (string.IsNullOrEmpty(AppSettings.SubscriptionUrl) && guardAm != null && ExpiredSubscriptionPolicy.IsEnded(guardAm.Status))
                {
                    AppLog.Write("connect_blocked_expired: /me turned " + guardAm.Status
                        + " mid-circle after " + failover.TriedCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " node(s) — circle stopped");
                    // The cached catalogue is cleared, so a later attempt cannot reuse nodes from
                    // the ended account.
                    SubscriptionCacheStore.Clear();
                    attempt.form.TrackSubEmptyOnce("account status (mid-circle): " + guardAm.Status);
                    attempt.form.FailUnlessStale(attempt.epoch, attempt.form.SubscriptionEndedNote(), true);
                    attempt.form.NoteTrialBlock("mid_circle", false);
                    return false;
                }
                // A decision that switches entry shows the failover text. Any other decision shows
                // the core-start text.
                attempt.form.SetStatusHint(decided.SwitchesEntry ? StageFailoverText : StageCoreText);
                NetworkTransition.Mark(30000);
                AppLog.Write("failover_next node=" + decided.Next.Host + " attempt=" + circle.EntryNumberOf(decided.Next).ToString(System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
        }

        // State shared by the steps of one node try.
        sealed class NodeTry
        {
            /// <summary>
            /// Per-node data filled in by the connect steps and read by the methods below. Through
            /// pass, it reaches the circle, the attempt and the form.
            /// </summary>
            public VlessLink active;
            public IList<string> probeHosts;
            public IList<string> ownedProbeIps;
            public LocalPorts ports;
            public IpRangesSnapshot coreIpRanges;
            public string coreIpRangesLine;
            public string config;
            public TunnelPlan plan;
            public IList<ProbeTarget> stepP3Targets;
            public ConnectionMode mode;
            public bool coreRealityInvalid;
            public CoreDialKind coreDial;
            public int nodeAttempt;
            public BypassRules bypass;
            public ConnectionMode connectedMode;
            public TunnelDiagnosis reason;
            public string caveat;
            public IList<int> coveredTorrentPorts;
            public bool ownedProbeAllowed;
            public VerifyResult verify;
            public FastCheckVerdict fastCheckVerdict;
            public bool sessionBlocked;
            public MainForm.FailoverPass pass;
            /// <summary>
            /// Publishes the pass's profiles and this node as the form's active selection, only
            /// while the attempt is current.
            /// </summary>
            public void AdoptActiveNode()
            {
                if (pass.attempt.form.IsStale(pass.attempt.epoch)) return;   // the UI adopts only for the current attempt
                pass.attempt.form._profiles = pass.profiles;
                pass.attempt.form._profilesLocation = pass.profilesLocation;
                pass.attempt.form._activeProfile = active;
            }
            /// <summary>
            /// Order matters. Session ports and IP ranges are set and the config is written to
            /// ConfigPath before the core starts, because Start is given that path. The log run is
            /// prepared with the plan's dial address, or null when there is no plan.
            /// </summary>
            public void StartCore()
            {
                pass.attempt.form._sessionPorts = ports;
                pass.attempt.form._coreIpRanges = coreIpRanges;
                MainForm.WriteIpRangesLine(coreIpRangesLine);
                File.WriteAllText(AppPaths.ConfigPath, config);
                pass.attempt.form.PrepareCoreLogRun(active, plan == null ? null : plan.DialAddress, config);
                pass.attempt.form._core.Start(AppPaths.CoreExePath, AppPaths.ConfigPath, AppPaths.CoreLogPath, pass.attempt.epoch);
            }
            /// <summary>
            /// The recheck targets depend on whether this is a full tunnel with a plan, and use the
            /// physical interface index when one exists, otherwise 0.
            /// </summary>
            public VerifyResult RecheckNoInternet(VerifyResult noInternet)
            {
                // A "no internet" verdict is re-measured before it stands; the recheck time
                // is charged to the circle.
                var recheck = VerifyPolicy.NoInternetRecheckTargets(stepP3Targets,
                    mode == ConnectionMode.FullTunnel && plan != null, plan == null ? 0 : plan.PhysicalInterfaceIndex);
                // With no recheck targets, the original NoInternet result stands unchanged.
                if (recheck.Count == 0) return noInternet;
                int recheckTicks;
                var recheckP = ConnectVerifier.RecheckInternet(recheck, ConnectVerifier.LiveTcp, out recheckTicks);
                AppLog.Write(VerifyPolicy.NoInternetRecheckLine(VerifyPolicy.RecheckProvesInternet(recheckP), recheckTicks));
                pass.circleStartTick += recheckTicks;
                return VerifyPolicy.AfterNoInternetRecheck(noInternet, recheckP);
            }
            /// <summary>
            /// The stale-address guard gets the dial address only for a full tunnel with a plan
            /// when mayRetry is true. Otherwise it gets null. Its elapsed ticks are moved out of
            /// the circle time.
            /// </summary>
            public bool RetryStaleAddress(VerifyResult failed, bool mayRetry)
            {
                int saTicks;
                bool saRetry = pass.attempt.form.StaleAddressGuardRetries(pass.attempt.epoch, active,
                    (mode == ConnectionMode.FullTunnel && plan != null) && mayRetry ? plan.DialAddress : null,
                    pass.staleGuard, pass.addresses, out saTicks);
                pass.circleStartTick += saTicks;
                return saRetry;
            }
            /// <summary>
            /// Resets the reality and dial flags, then classifies the failure cause. The core log
            /// tail is read only for ExitDead, and only its fresh segment is classified.
            /// NoteFailure reads both flags, so this must run first.
            /// </summary>
            public string ClassifyCause(VerifyResult failed)
            {
                coreRealityInvalid = false;
                coreDial = CoreDialKind.None;
                if (failed.Verdict == VerifyVerdict.ExitDead)
                {
                    string coreRunTail = pass.attempt.form.ReadCoreRunTail();
                    coreDial = CoreDialDiagnosis.Classify(CoreFailureClassifier.FreshSegment(coreRunTail), out coreRealityInvalid);
                }
                return VerifyPolicy.TunnelCause(mode, failed.Stage, failed.Error, failed.Verdict, coreDial);
            }
            /// <summary>
            /// Records one failed node: the entry failure under its key, the verdict tally,
            /// reality-invalid and DNS-only bookkeeping, the cause and the verify report. It also
            /// logs when the shared-failure detector has reached its streak.
            /// </summary>
            public void NoteFailure(VerifyResult failed, string cause, bool sharedReached)
            {
                pass.attempt.form.NoteEntryFailure(active, MainForm.EntryKeyOf(active, plan, pass.attempt.form.FastCheckFor(pass.attempt.epoch)), "verify");
                // The verdict is counted before branching.
                pass.tally.Add(VerifyPolicy.VerdictName(failed.Verdict));
                // Counts only ExitDead failures whose core log showed an invalid reality.
                if (failed.Verdict == VerifyVerdict.ExitDead && coreRealityInvalid) pass.realityInvalidSteps++;
                // Any failure whose error is not exactly "dns" clears the flag. Here the flag can
                // only go from true to false.
                if (!string.Equals(failed.Error, "dns", StringComparison.Ordinal)) pass.circleDnsOnly = false;
                // A null cause is left out of the causes tally, while the verdict above is always
                // counted.
                if (cause != null) pass.causes.Add(cause);
                pass.attempt.form.ReportVerifyFailure(active, mode, failed, pass.attempt.epoch, nodeAttempt,
                    pass.failover.HasUntried(pass.profiles), pass.failover, cause, pass.keySeenS, pass.attempt.subStale,
                    pass.attempt.subStaleReason, pass.attempt.subStaleAge,
                    failed.Verdict == VerifyVerdict.ExitDead ? CoreDialDiagnosis.Name(coreDial) : null);
                if (sharedReached)
                    AppLog.Write("failover: " + pass.sharedFailure.Streak.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " одинаковых отказа подряд (" + pass.sharedFailure.Signature
                        + ") — остаток круга идёт поспешной серией P2");
            }
            /// <summary>
            /// Uses the HTTP port from _sessionPorts, which StartCore sets, so this runs after
            /// StartCore.
            /// </summary>
            public void EnableSystemProxy()
            {
                pass.attempt.form._systemProxy.HttpPort = pass.attempt.form._sessionPorts.Http;
                pass.attempt.form._systemProxy.Enable(bypass);
            }
            /// <summary>
            /// Switches the form to Connected after verification. A stale attempt is aborted, and a
            /// core or tunnel that is down leads to a retry prompt. Otherwise session fields,
            /// watchers and counters are reset, telemetry is sent and the fallback notice is shown
            /// or cleared.
            /// </summary>
            public void FinishConnect()
            {
                if (pass.attempt.form.IsStale(pass.attempt.epoch)) { pass.attempt.form.AbortStaleAttempt(pass.attempt.epoch); return; }
                // In full-tunnel mode the tunnel must still be running too. Browser-only mode
                // needs just the core.
                if (!pass.attempt.form._core.IsRunning || (connectedMode == ConnectionMode.FullTunnel && !pass.attempt.form._tun.IsRunning))
                {
                    AppLog.Write("connect_race: core or tunnel died before the window switched");
                    pass.attempt.form.FailOnUi("Соединение оборвалось при запуске. Нажмите «Повторить».");
                    return;
                }
                pass.attempt.form._sessionStartUtc = DateTime.UtcNow;
                pass.attempt.form._nodeName = MainForm.NodeDisplayName(active);
                pass.attempt.form._activeMode = connectedMode;
                pass.attempt.form._modeFallbackReason = reason == null ? null : reason.Short;
                pass.attempt.form._modeFallbackDiagnosis = reason;
                pass.attempt.form._modeCaveat = caveat;
                // Session accounting starts here.
                pass.attempt.form._browserWatch.Reset();
                pass.attempt.form._browserBypass = false;
                pass.attempt.form._browserExt = null;
                pass.attempt.form._browserExtFirstDone = false;
                pass.attempt.form.ResetBrowserExtSchedule();
                pass.attempt.form._torrentWatch.StartSession(connectedMode == ConnectionMode.FullTunnel ? coveredTorrentPorts : null);
                // Only a full tunnel with a plan records a dial address. Every other case stores
                // null.
                pass.attempt.form._sessionDialAddress = connectedMode == ConnectionMode.FullTunnel && plan != null
                    ? plan.DialAddress : null;
                // The uplink is this session's resolved interface; an unresolved attempt leaves it unset.
                bool hasUplink = connectedMode == ConnectionMode.FullTunnel && plan != null
                    && pass.attempt.form._attemptDirectRules.InterfaceIndex > 0;
                pass.attempt.form._sessionUplinkIndex = hasUplink ? plan.PhysicalInterfaceIndex : 0;
                pass.attempt.form._sessionUplinkAddress = hasUplink ? plan.DefaultRoute.InterfaceAddress : null;
                pass.attempt.form.StartNodeAddressWatch(connectedMode, plan, active);
                // Outside full tunnel, owned probes are always allowed. Inside it, the node's own
                // flag decides.
                pass.attempt.form._sessionOwnedProbeAllowed = connectedMode != ConnectionMode.FullTunnel || ownedProbeAllowed;
                pass.attempt.form._loopDetector.OnVerifiedConnect(DateTime.UtcNow);
                pass.attempt.form._persistSeries.OnConnected(DateTime.UtcNow);
                pass.attempt.form.SetState(ConnectionState.Connected, "Подключено");
                pass.attempt.form.UpdateCounters();
                pass.attempt.form.UpdateModeLine();
                AppLog.Write("connect_success node=" + active.Host + " variant=" + ClientCaps.VariantLabel(active) + " mode=" + connectedMode);
                pass.attempt.form._startupAutoconnectPending = false;
                pass.attempt.form.RecheckTelegramPresence();
                pass.attempt.form.OnTelegramVpnConnected();
                pass.attempt.form.ReportBypassState(bypass, "core_start", pass.attempt.form.BypassStateContextFor(bypass, connectedMode, true));
                // Bypass rules that changed while connecting need a reconnect outside the full tunnel.
                if (connectedMode != ConnectionMode.FullTunnel && !pass.attempt.form.LoadBypassRules().Equals(bypass))
                    pass.attempt.form.OnUi(pass.attempt.ReconnectForServerBypass);
                pass.attempt.form.QueueAttributionAppEvent("connection_success");
                pass.attempt.form._telemetry.Track("connect_success", "info", null, new Dictionary<string, string> {
                    { "node", active.Host }, { "arch", AppSettings.Arch },
                    { "mode", connectedMode == ConnectionMode.BrowserOnly ? "browser" : "full" },
                    { "modeFallback", reason == null ? "false" : "true" },
                    { "modeBlock", reason == null ? "none" : reason.Reason.ToString() },
                    { "modeLeak", caveat == null ? "false" : "true" },
                    { "fromCache", pass.attempt.fromCache ? "true" : "false" } }, null);
                // Reports the verified connect with the circle entry number, the probe timings and
                // the time since attemptTick.
                pass.attempt.form._telemetry.Enqueue(ConnectivityEvents.ConnectVerified(pass.attempt.form.WithLocation(new ConnectContext { LaunchSeq = pass.attempt.form._launchSeq, ConnectSeq = pass.attempt.epoch, Attempt = nodeAttempt,
                    Mode = connectedMode == ConnectionMode.BrowserOnly ? "browser" : "full", ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack }),
                    active.Host, pass.circle.EntryNumber, verify.ProbeTcpMs, verify.ProbeTunnelMs,
                    System.Environment.TickCount - pass.attempt.attemptTick, pass.wasAutoReconnect, pass.connectSource,
                    pass.attempt.form._loopDetector.CountInWindow(DateTime.UtcNow), verify.P2Non204,
                    ClientCaps.VariantLabel(active), fastCheckVerdict));
                pass.attempt.form._telemetry.Flush();
                // A connect made from the cached catalogue starts a session refresh afterwards.
                if (pass.attempt.fromCache) pass.attempt.form.BeginSessionRefresh();
                // With a fallback reason, the notice is forced according to the session block, a
                // manual source and a full-tunnel request. Without one, the tunnel gate is
                // forgotten and any remembered notice reason is cleared.
                if (reason != null)
                    pass.attempt.form.ShowFallbackNotice(reason,
                        FallbackNoticePolicy.ShouldForce(sessionBlocked, pass.connectSource == "manual", pass.attempt.fullTunnelRequested));
                else
                {
                    TunnelGate.Forget();
                    // Only a full tunnel that came up healthy lifts the session block.
                    if (connectedMode == ConnectionMode.FullTunnel) TunnelGate.ClearSessionBlock("tunnel_up");
                    if (pass.attempt.form._fallbackNoticeReason != null) { pass.attempt.form._fallbackNoticeReason = null; MainForm.WriteFallbackNoticeShownFor(null); }
                }
            }
        }

        /// <summary>
        /// Builds the tunnel plan for the node's host, probe hosts and owned probe IPs from the
        /// resolved addresses. The API bypass guard is armed only when the plan holds at least one
        /// bypass IP.
        /// </summary>
        sealed class TunnelPlanStep
        {
            public TunnelAddressResolution resolved;
            public MainForm.NodeTry node;
            public TunnelPlan PreparePlan()
            {
                TunnelPlan plan = node.pass.attempt.form._routes.Prepare(node.active.Host, node.probeHosts, node.ownedProbeIps, resolved);
                ApiBypassGuard.Session.Armed = plan.ApiBypassIps.Count > 0;
                return plan;
            }
        }
        // Failure state for the address step: the cause flag, both failure texts and the log line.
        sealed class AddressFailure
        {
            /// <summary>
            /// choiceWire, locReason and the two failure texts are passed unchanged to
            /// SubstituteLocationOrFail by SubstituteStep.
            /// </summary>
            public string choiceWire;
            public string locReason;
            public string failText;
            public string failCardLine;
            public bool localCause;
            public MainForm.NodeTry node;
            /// <summary>
            /// Logs the card line first, then fails the UI with failText, passing only localCause
            /// among the non-default arguments.
            /// </summary>
            public void ReportFailure()
            {
                AppLog.Write(failCardLine);
                node.pass.attempt.form.FailOnUi(failText, false, null, false, null, false,
                    SubscriptionDeniedCard.None, false, localCause);
            }
        }
        /// <summary>
        /// Sets the form's resume flag and tried keys, which the next FailoverPass.TakeCrashHandoff
        /// reads and clears.
        /// </summary>
        sealed class ResumeNextNode
        {
            public ICollection<string> triedInCircle;
            public MainForm.AddressFailure failure;
            public void ResumeFromNextNode()
            {
                failure.node.pass.attempt.form._resumeCircleFromNextNode = true;
                failure.node.pass.attempt.form._resumeTriedKeys = triedInCircle;
            }
        }
        /// <summary>
        /// Steers the next pass away from burned nodes instead of resuming the circle.
        /// </summary>
        sealed class SubstituteStep
        {
            public ICollection<string> burnedInCountry;
            public string fallbackSource;
            public MainForm.AddressFailure failure;
            /// <summary>
            /// Clears the resume hand-off that ResumeNextNode would set, then records the burned
            /// keys under this attempt's epoch.
            /// </summary>
            public void AvoidBurnedNodes()
            {
                failure.node.pass.attempt.form._resumeCircleFromNextNode = false;
                failure.node.pass.attempt.form._resumeTriedKeys = null;
                failure.node.pass.attempt.form.NoteSubstituteAvoidKeys(
                    failure.node.pass.attempt.epoch, burnedInCountry);
            }
            /// <summary>
            /// Hands both failure texts to the form, which substitutes another location or fails
            /// with them.
            /// </summary>
            public void SubstituteLocation() { failure.node.pass.attempt.form.SubstituteLocationOrFail(
                failure.node.pass.attempt.epoch, failure.choiceWire, failure.locReason, fallbackSource, failure.failText, failure.failCardLine); }
        }
        sealed partial class UpdateDownload { public MainForm form; public UpdateManifest manifest; }
    }
}
