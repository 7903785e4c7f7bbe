using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    // One window that takes the installation's verdict and either fixes it or says exactly
    // what to do. Everything slow runs off the UI thread.
    internal sealed class TunnelFixForm : DialogShell
    {
        /// <summary>
        /// Cap on the client height set on first sizing.
        /// </summary>
        private const int MaxWindowHeight = 672;

        // The button's label is a decision ("Готово") rather than words for the user, so the
        // tests pin the constant instead of the Russian text pasted into the screen.
        internal const string DoneLabel = "Готово";

        // Labels the tests pin rather than restating.
        internal const string ExtensionTitle = "Сайты через Sylevik не откроются";
        internal const string ExtensionOffLabel = "Выключить";
        internal const string LaterLabel = "Позже";

        // Shell text is one status line or two sentences on one line each. Anything that needs
        // more switches to the wrapped cause section plus "Что сделать" list instead of
        // shrinking.
        internal const int ShellTextMaxLines = 2;
        /// <summary>
        /// Cause paragraphs up to this many lines stay centered in the body.
        /// </summary>
        internal const int CenteredMaxLines = 3;

        private const string SupportLabel = "Написать в поддержку";
        private const string SupportBusyLabel = "Отправляем…";
        private const string SupportDoneLabel = "Отправлено";
        private const string BusyLabel = "Проверяем…";
        private const string DownloadBusyLabel = "Скачиваем…";
        private const string RecheckLabel = "Проверить ещё раз";
        private const string CopyLinkLabel = "Скопировать ссылку на обновление";
        private const string CopyDownloadLinkLabel = "Скопировать ссылку на загрузку";
        private static readonly string ManualSwitchHint =
            "Переключить режим отсюда не получилось. Откройте «Настройки» → «Что идёт через VPN» и выберите «"
            + AppSettings.ModeTitle(ConnectionMode.FullTunnel) + "».";
        private const string ContinueInBrowserLabel = "Продолжить в режиме браузера";

        // Preview hosting: button handlers must not start processes or touch the clipboard.
        private readonly bool _preview;

        // How a page the verdict opened is talked about afterwards — the next press is
        // "did that take" rather than opening it again.
        private bool _linkOpened;
        /// <summary>
        /// Presses of the update button for this verdict. ApplyDiagnosis resets it to zero.
        /// </summary>
        private int _updatePresses;
        private string _lastOpenedLink;

        private TunnelDiagnosis _diagnosis;

        // Body children grouped in code so the layout manager sees named slots: cause note,
        // "Что сделать" bullets, and the result line shown after an action.
        private WrapText _why;
        private WrapText _whyNotes;
        private BulletList _steps;
        private WrapText _result;
        private QuietRow _row;
        private FlatButton _fixButton;
        private FlatButton _supportButton;
        private FlatButton _copyButton;
        private FlatButton _browserButton;
        private FlatButton _laterButton;
        private bool _busy;
        private bool _supportSent;
        private string _whyMain = string.Empty;

        // The tray and install flows own these; this form asks, never inspects a bridge import.
        public Func<TunnelDiagnosis> Recheck { get; set; }
        public Func<string> Repair { get; set; }
        public Func<TunnelDiagnosis, string> BuildReport { get; set; }
        public Func<string, string> SendReport { get; set; }
        public Func<string> SwitchMode { get; set; }
        public Func<string> ContinueInBrowser { get; set; }
        public Action ShowLogs { get; set; }
        public bool Repaired { get; private set; }

        // Tests construct the form without running it, so the deferred fix is a flag the
        // test body raises and `OnShown` consumes.
        internal bool PerformFixOnShown { get; set; }
        internal string ResultTextForTest { get { return _result == null ? string.Empty : _result.Text; } }
        internal void RaiseShownForTest() { OnShown(EventArgs.Empty); }
        internal void PressFixForTest() { OnFixClick(); }

        public TunnelFixForm(TunnelDiagnosis diagnosis)
            : this(diagnosis, false)
        {
        }

        private TunnelFixForm(TunnelDiagnosis diagnosis, bool preview)
        {
            // A null verdict falls back to the Unknown description. From here on _diagnosis
            // is never null, and every member dereferences it without checking.
            _diagnosis = diagnosis ?? TunnelCapability.Describe(TunnelBlockReason.Unknown);
            _preview = preview;
            Build();
            // Scaling runs after Build, so every control it adjusts already exists.
            Dpi.ApplyDesignScale(this);
        }

        // Design-only entries.
        internal static TunnelFixForm CreateForPreview(string state)
        {
            return CreateForPreview(TunnelCapability.Describe(PreviewReason(state)));
        }

        internal static TunnelFixForm CreateForPreview(TunnelDiagnosis diagnosis)
        {
            // A non-null ContinueInBrowser makes the browser exit visible in preview. The click
            // handler still returns at once under preview.
            return new TunnelFixForm(diagnosis, true)
            {
                ContinueInBrowser = () => null,
            };
        }

        internal static TunnelFixForm CreateProxyPreview(string state)
        {
            // Null or whitespace, and any unknown key, mean a Denied proxy with no tunnel
            // reason. "coexistence" sets both reasons.
            string key = (state ?? string.Empty).Trim().ToLowerInvariant();
            ProxyBlockReason proxy = ProxyBlockReason.Denied;
            TunnelBlockReason tunnel = TunnelBlockReason.None;
            switch (key)
            {
                case "policy": proxy = ProxyBlockReason.PolicyLocked; break;
                case "snapshot": proxy = ProxyBlockReason.SnapshotFailed; break;
                case "notapplied": proxy = ProxyBlockReason.NotApplied; break;
                case "ok": proxy = ProxyBlockReason.None; break;
                case "sha2": tunnel = TunnelBlockReason.NoSha2Update; break;
                case "dll": tunnel = TunnelBlockReason.NoDllSearchUpdate; break;
                case "files": tunnel = TunnelBlockReason.MissingFiles; break;
                case "admin": tunnel = TunnelBlockReason.NoAdminRights; break;
                case "coexistence": proxy = ProxyBlockReason.NotApplied; tunnel = TunnelBlockReason.OtherVpnActive; break;
            }
            return new TunnelFixForm(ProxyCapability.Describe(proxy, TunnelCapability.Describe(tunnel)), true);
        }
        // design-only: a hostile policy holder named, each store, plus the three probe outcomes
        internal static TunnelFixForm CreateBrowserPreview(string state)
        {
            // An unknown key gives an empty policy report with a failed probe and no tunnel
            // reason.
            string key = (state ?? string.Empty).Trim().ToLowerInvariant();
            BrowserPolicyReport policy = new BrowserPolicyReport();
            TunnelBlockReason tunnel = TunnelBlockReason.None;
            bool ok = false;
            switch (key)
            {
                case "chrome": policy.ChromeManaged = true; break;
                case "edge": policy.EdgeManaged = true; break;
                case "firefox": policy.FirefoxManaged = true; break;
                case "all":
                    policy.ChromeManaged = true; policy.EdgeManaged = true; policy.FirefoxManaged = true;
                    break;
                case "ok": ok = true; break;
                case "sha2": tunnel = TunnelBlockReason.NoSha2Update; break;
            }
            return new TunnelFixForm(BrowserProxyPolicy.Describe(policy, TunnelCapability.Describe(tunnel), ok), true);
        }

        // One synthetic finding so the cause line is the same sentence every real holder gets.
        internal static TunnelFixForm CreateExtensionsPreview(string state)
        {
            string key = (state ?? string.Empty).Trim().ToLowerInvariant();
            BrowserExtensionVerdict verdict = new BrowserExtensionVerdict();
            verdict.ProfilesSeen = 3;
            verdict.ElapsedMs = 180;
            bool ok = false;
            BrowserExtensionFinding culprit = new BrowserExtensionFinding
            {
                Browser = "chrome",
                Id = "omghfjlpggmjjaagoclmmobgdodcjboh",
                Name = "Browsec VPN - Free VPN for Chrome",
                Enabled = true,
                DeclaresProxy = true,
                HoldsProxy = true
            };
            switch (key)
            {
                case "firefox":
                    culprit.Browser = "firefox";
                    culprit.Id = "browsec@browsec.com";
                    verdict.Holder = BrowserProxyHolder.Extension;
                    verdict.Culprit = culprit;
                    break;
                case "many":
                    verdict.Holder = BrowserProxyHolder.Extension;
                    verdict.Culprit = culprit;
                    verdict.Candidates = 2;
                    verdict.ProfilesFailed = 1;
                    break;
                case "policy":
                    verdict.Holder = BrowserProxyHolder.Policy;
                    break;
                case "unknown":
                    verdict.Holder = BrowserProxyHolder.Unknown;
                    verdict.ProfilesSeen = 0;
                    verdict.ProfilesFailed = 2;
                    break;
                case "ok":
                    verdict.Holder = BrowserProxyHolder.None;
                    ok = true;
                    break;
                // Any unknown key shows the single enabled extension holding the proxy.
                default:
                    verdict.Holder = BrowserProxyHolder.Extension;
                    verdict.Culprit = culprit;
                    break;
            }
            return new TunnelFixForm(BrowserExtensionPolicy.Describe(verdict, ok), true);
        }

        private static TunnelBlockReason PreviewReason(string state)
        {
            switch ((state ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "files": return TunnelBlockReason.MissingFiles;
                case "outdated": return TunnelBlockReason.OutdatedClient;
                case "admin": return TunnelBlockReason.NoAdminRights;
                case "crash": return TunnelBlockReason.Unknown;
                case "dll": return TunnelBlockReason.NoDllSearchUpdate;
                case "driver": return TunnelBlockReason.DriverInstallFailed;
                case "wrongbuild": return TunnelBlockReason.WrongBuildForThisWindows;
                case "timeout": return TunnelBlockReason.AdapterTimeout;
                case "win8": return TunnelBlockReason.TunnelUnavailableOnThisWindows;
                case "vpn": return TunnelBlockReason.OtherVpnActive;
                case "routes": return TunnelBlockReason.RoutesFailed;
                case "busy": return TunnelBlockReason.AdapterBusy;
                // Preview-only reasons of the elevation stage: the user's own refusal and the
                // teardown notice on the screen that follows it.
                case "declined": return TunnelBlockReason.DriverPromptDeclined;
                case "restore": return TunnelBlockReason.PreviousRestoreFailed;
                case "ok": return TunnelBlockReason.None;
                // Null, blank and unknown keys all preview NoSha2Update.
                default: return TunnelBlockReason.NoSha2Update;
            }
        }

        private void Build()
        {
            Text = "Sylevik — " + _diagnosis.Headline;
            ShellWidth = 540;

            _why = new WrapText(this) { Ink = Brand.TextMuted, Visible = false };
            ShellBody.Content.Controls.Add(_why);
            _whyNotes = new WrapText(this) { TextFont = Brand.FontBodySmall, Ink = Brand.TextMuted, Visible = false };
            ShellBody.Content.Controls.Add(_whyNotes);
            _steps = new BulletList(this);
            ShellBody.Content.Controls.Add(_steps);
            _result = new WrapText(this) { Visible = false };
            ShellBody.Content.Controls.Add(_result);

            _fixButton = SetPrimary(CurrentFixLabel, delegate { OnFixClick(); }, false);
            _row = new QuietRow(this);
            _supportButton = _row.Add(SupportLabel, delegate { OnSupportClick(); });
            _copyButton = _row.Add(CopyLinkLabel, delegate { OnCopyLinkClick(); });
            _browserButton = _row.Add(ContinueInBrowserLabel, delegate { OnContinueInBrowserClick(); });
            _laterButton = _row.Add(LaterLabel, delegate { Close(); });

            ApplyDiagnosisText();
            ApplyAvailability();
            LayoutContent();
        }

        private void ApplyDiagnosisText()
        {
            ShellTitle = TitleFor(_diagnosis);
            string notes;
            SplitWhy(_diagnosis.Why, out _whyMain, out notes);
            // The holder's name carries the cause, so the paragraph is that one sentence and
            // no "what to do" list is shown.
            bool extensionFix = IsExtensionHolder && !string.IsNullOrEmpty(_diagnosis.Lead);
            if (extensionFix)
            {
                // one sentence carries the cause, the notes and the list are not shown — and
                // the loss is written in the log
                if (notes.Length > 0)
                {
                    // Logs how many note lines were dropped. For example, notes "B.\r\nC." split
                    // on '\n' give 2.
                    AppLog.Write("browser_ext_window_notes hidden=" + notes.Split('\n').Length
                        .ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                _whyMain = _diagnosis.Lead;
                notes = string.Empty;
            }
            _whyNotes.Text = notes;
            // The list is empty when the tunnel is available or an extension holds the proxy.
            // Otherwise each sentence of Action becomes a bullet.
            _steps.SetItems(_diagnosis.Available || extensionFix ? new List<string>() : BulletList.SplitSentences(_diagnosis.Action));
            LineIcons.Glyph glyph;
            GlyphTone tone;
            SeverityOf(_diagnosis, out glyph, out tone);
            ShellGlyph = glyph;
            ShellTone = tone;
            // Not closable while blocked. An available verdict or an extension holder sets
            // Closable to false.
            Closable = !_diagnosis.Available && !IsExtensionHolder;
            Invalidate();
        }

        // An extension holding the proxy and a browser policy each get their own headline;
        // anything else keeps the verdict's.
        internal static string TitleFor(TunnelDiagnosis diagnosis)
        {
            if (diagnosis == null)
            {
                return string.Empty;
            }
            // Checked before the policy case, so a verdict that matches both gets the extension
            // headline.
            if (!diagnosis.Available
                && diagnosis.Fix == TunnelFixKind.OpenExtensions
                && BrowserExtensionPolicy.IsMine(diagnosis))
            {
                return ExtensionTitle;
            }
            if (!diagnosis.Available && BrowserExtensionPolicy.IsPolicy(diagnosis))
            {
                return "Сайты в браузере идут мимо Sylevik";
            }
            return diagnosis.Headline;
        }

        // A deny that names a browser extension holding the proxy.
        private bool IsExtensionHolder
        {
            get
            {
                return !_diagnosis.Available
                    && _diagnosis.Fix == TunnelFixKind.OpenExtensions
                    && BrowserExtensionPolicy.IsMine(_diagnosis);
            }
        }

        // The cause model separates at most one blank line — one sentence, then notes.
        // A single-paragraph cause stays one paragraph.
        internal static void SplitWhy(string why, out string main, out string notes)
        {
            string text = (why ?? string.Empty).Trim();
            // Only a CRLF blank line splits the text. For example, "A.\r\n\r\nB.\r\n\r\nC." gives
            // main "A." and notes "B.\r\nC.". Text that uses bare LF stays one paragraph.
            int gap = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (gap < 0)
            {
                main = text;
                notes = string.Empty;
                return;
            }
            main = text.Substring(0, gap).Trim();
            // 4 is the length of the CRLF-CRLF separator. Any later blank lines collapse to single
            // breaks, so the notes read as one line per sentence.
            string tail = text.Substring(gap + 4).Trim();
            notes = tail.Replace("\r\n\r\n", "\r\n");
        }

        // Danger is reserved for "this tunnel must not start"; everything that waits on the
        // user is a caution.
        internal static void SeverityOf(TunnelDiagnosis diagnosis, out LineIcons.Glyph glyph, out GlyphTone tone)
        {
            // A null verdict is shown as success, the same as an available one.
            if (diagnosis == null || diagnosis.Available)
            {
                glyph = LineIcons.Glyph.Check;
                tone = GlyphTone.Success;
                return;
            }
            // Either test alone gives the puzzle glyph, so a verdict owned by the extension policy
            // gets it even with another fix kind.
            if (diagnosis.Fix == TunnelFixKind.OpenExtensions || BrowserExtensionPolicy.IsMine(diagnosis))
            {
                glyph = LineIcons.Glyph.Puzzle;
                tone = GlyphTone.Warn;
                return;
            }
            // Repair and Unknown are danger only for verdicts outside the proxy and
            // browser-policy describers. A core failure is danger regardless.
            bool bystander = !ProxyCapability.IsMine(diagnosis)
                && !BrowserProxyPolicy.IsMine(diagnosis);
            if (CoreFailureDiagnosis.IsMine(diagnosis)
                || (bystander
                    && (diagnosis.Fix == TunnelFixKind.Repair
                        || diagnosis.Reason == TunnelBlockReason.Unknown)))
            {
                glyph = LineIcons.Glyph.X;
                tone = GlyphTone.Danger;
                return;
            }
            glyph = LineIcons.Glyph.TriangleAlert;
            tone = GlyphTone.Warn;
        }

        private void ApplyAvailability()
        {
            if (!_diagnosis.Available)
            {
                // Repaired is only ever set here, never cleared, so once any verdict was available
                // it stays true.
                return;
            }
            Repaired = true;
            // "Готово" is decision-style, not an action to perform.
            _fixButton.Text = DoneLabel;
        }

        // What the main button says now. A page the verdict opened is talked about
        // differently from a press that did nothing.
        private string CurrentFixLabel
        {
            get
            {
                if (_diagnosis.Available)
                {
                    return DoneLabel;
                }
                if (IsExtensionHolder)
                {
                    // The switch label only fits a browser the policy names
                    if (_linkOpened)
                    {
                        return RecheckLabel;
                    }
                    // BrowserTitle returns null for a slug it does not know, and then the
                    // verdict's own label is kept.
                    if (BrowserExtensionPolicy.BrowserTitle(_diagnosis.BrowserSlug) != null)
                    {
                        return ExtensionOffLabel;
                    }
                    return _diagnosis.FixLabel;
                }
                // Only an update turns into "recheck" after its link opens. A reinstall keeps its
                // label because every press reopens the download.
                if (_linkOpened && _diagnosis.Fix == TunnelFixKind.WindowsUpdate)
                {
                    return RecheckLabel;
                }
                return _diagnosis.FixLabel;
            }
        }

        // Pre-show measurements run unscaled; once the handle exists the current factor applies.
        private int S(int value)
        {
            // Before the handle exists the values stay in design units. After that, Dpi.Scale
            // applies the window's current factor.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private void LayoutContent()
        {
            int width = S(BodyWidth);
            int bodyHeight = 0;

            int whyLines = LineCount(_whyMain, Brand.FontBody, width);
            // Up to two lines go to the centered shell text. Longer causes move into the wrapped
            // _why paragraph instead of shrinking.
            bool centered = whyLines <= 2;
            ShellText = centered ? _whyMain : string.Empty;
            _why.Text = centered ? string.Empty : _whyMain;

            // Up to three lines keeps the body paragraphs and the list centered. Past that,
            // everything aligns left so a long cause reads as a section.
            bool fits = whyLines <= CenteredMaxLines;
            bodyHeight = PlaceParagraph(_why, bodyHeight, width, fits, 0);
            bodyHeight = PlaceParagraph(_whyNotes, bodyHeight, width, fits, S(8));

            _steps.SingleCentered = fits;
            if (_steps.Items.Count > 0)
            {
                // The gap above the list is added only when something sits above it.
                bodyHeight += bodyHeight > 0 ? S(16) : 0;
                _steps.Location = new Point(0, bodyHeight);
                bodyHeight += _steps.Arrange(width);
                _steps.Visible = true;
            }
            else
            {
                _steps.Arrange(width);
                _steps.Location = Point.Empty;
                _steps.Visible = false;
            }

            bodyHeight = PlaceParagraph(_result, bodyHeight, width,
                fits && LineCount(_result.Text, _result.TextFont, width) <= CenteredMaxLines, S(16));

            // measurements are taken in device pixels once the handle exists, so they are
            // brought back into the design axis first
            SetBodyHeight(IsHandleCreated ? Dpi.ToDesign(this, bodyHeight) : bodyHeight);
            // With no exit to show, the row arranges to zero height and the footer is dropped
            // altogether.
            SetFooter(_row.Arrange(width, ShownExits()) > 0 ? _row : null);
            // fresh: the card still fills the whole client area, so the window is sized once from
            // its content. sized: the card already differs from the client area, so the current
            // bounds are kept and the card is centered over them.
            bool fresh = IsHandleCreated && CardRect.Width > 0 && CardRect.Size == ClientSize;
            bool sized = IsHandleCreated && CardRect.Width > 0 && !fresh;
            ShellLayout();
            // The content height is given in current pixels here, while SetBodyHeight above takes
            // design units.
            ShellBody.SetContentHeight(bodyHeight);

            // Centering must track the real window or everything below looks mis-aligned once the
            // body outgrows the minimum height.
            if (sized)
            {
                PlaceOver(Bounds);
            }
            else if (fresh)
            {
                int wanted = S(ShellWidth);
                // Client height is the content plus fixed top and bottom padding, capped at
                // MaxWindowHeight. For example, content of 500 plus 32 plus 24 gives 556, which is
                // under the cap.
                int height = ShellContent.Height + S(32) + S(24);
                ClientSize = new Size(wanted, Math.Min(S(MaxWindowHeight), height));
            }
        }

        // The exits shown for the current state, in the card's reading order. A holder of an
        // extension gets "Позже" instead of support.
        private List<FlatButton> ShownExits()
        {
            List<FlatButton> shown = new List<FlatButton>();
            // Exits in reading order: support or "Позже" first, then copy, then the browser-only
            // fallback.
            if (!_diagnosis.Available && !IsExtensionHolder)
            {
                shown.Add(_supportButton);
            }
            if (IsExtensionHolder)
            {
                shown.Add(_laterButton);
            }
            if (ShowCopyLink)
            {
                // A reinstall copies the download link, an update its own.
                _copyButton.Text = _diagnosis.Fix == TunnelFixKind.Download
                    ? CopyDownloadLinkLabel : CopyLinkLabel;
                shown.Add(_copyButton);
            }
            if (ShowContinueInBrowser)
            {
                shown.Add(_browserButton);
            }
            return shown;
        }

        internal IList<string> ExitLabelsForTest
        {
            get
            {
                List<string> labels = new List<string>();
                foreach (FlatButton button in ShownExits())
                {
                    labels.Add(button.Text);
                }
                return labels;
            }
        }

        internal bool ClosableForTest { get { return Closable; } }
        internal string TitleForTest { get { return ShellTitle; } }
        internal string ShellTextForTest { get { return ShellText; } }
        internal string BodyWhyForTest { get { return _why.Text; } }
        internal string WhyNotesForTest { get { return _whyNotes.Text; } }
        internal BulletList StepsForTest { get { return _steps; } }

        // gap applies between this and the paragraph above it only
        private static int PlaceParagraph(WrapText paragraph, int y, int width, bool centered, int gap)
        {
            // An empty paragraph is hidden and takes no height, so its gap collapses too.
            if (paragraph.Text.Length == 0)
            {
                paragraph.Visible = false;
                return y;
            }
            // No gap at the top of the body.
            y += y > 0 ? gap : 0;
            paragraph.Centered = centered;
            paragraph.Location = new Point(0, y);
            y += paragraph.Arrange(width);
            paragraph.Visible = true;
            return y;
        }

        private int LineCount(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text) || width <= 0)
            {
                return 0;
            }
            int one = ContentView.MeasureTextFor(this, "Ag", font, width);
            int many = ContentView.MeasureTextFor(this, text, font, width);
            // Height of the wrapped text divided by the height of one line, rounded. For example,
            // one line of 20 px and text of 61 px gives round(3.05) = 3. Empty text, zero or
            // negative width, or a zero one-line height all count as 0 lines.
            return one > 0 ? (int)Math.Round((double)many / one) : 0;
        }

        private bool ShowCopyLink
        {
            // OpensLink already requires a link. This adds that the tunnel is still blocked.
            get { return !_diagnosis.Available && OpensLink && _diagnosis.Link.Length > 0; }
        }

        private bool OpensLink
        {
            get
            {
                return (_diagnosis.Fix == TunnelFixKind.WindowsUpdate || _diagnosis.Fix == TunnelFixKind.Download)
                    && _diagnosis.Link.Length > 0;
            }
        }

        // A diagnosed problem offers the browser-only mode as a way out, except for an
        // extension holder, whose way out is "Позже".
        private bool ShowContinueInBrowser
        {
            get
            {
                return !_diagnosis.Available && !IsExtensionHolder && ContinueInBrowser != null;
            }
        }

        // One diagnosis object everywhere — never a symptom string. A new object also clears
        // every state the previous one left behind: the link already opened, the update-press
        // count and a result line that argued with it.
        private void ApplyDiagnosis(TunnelDiagnosis diagnosis)
        {
            // A null verdict keeps the current one but still resets the link, press and copy
            // state.
            _diagnosis = diagnosis ?? _diagnosis;
            _linkOpened = false;
            _updatePresses = 0;
            _lastOpenedLink = null;
            Text = "Sylevik — " + _diagnosis.Headline;
            ApplyDiagnosisText();
            // The label is computed after _linkOpened is reset, so it is the fresh verdict's own
            // label.
            _fixButton.Text = CurrentFixLabel;
            ApplyAvailability();
            // Layout runs last, because it measures the texts and list set above.
            LayoutContent();
            ShellBody.ScrollToTop();
        }

        private void OnFixClick()
        {
            // A press during background work is ignored. SetBusy also disables the button.
            if (_busy)
            {
                return;
            }
            if (_diagnosis.Available)
            {
                // Nothing to fix — the button is an acknowledgement, not a repeat of the check.
                Close();
                return;
            }
            if (OpensLink)
            {
                // The download always opens the exact file the verdict named. Repeated update
                // presses alternate between the update and its servicing stack prerequisite
                // (KB4490628).
                if (!_linkOpened || _diagnosis.Fix == TunnelFixKind.Download)
                {
                    string target = _diagnosis.Link;
                    string result;
                    if (_diagnosis.Fix == TunnelFixKind.WindowsUpdate)
                    {
                        _updatePresses++;
                        // The press count picks the link. The first press opens the update and
                        // later presses the prerequisite, so _lastOpenedLink and the copy button
                        // follow whatever was actually opened.
                        target = TunnelCapability.UpdateLinkForPress(_diagnosis, _updatePresses, CurrentOsArch());
                        // Only the first press gets the "download started" text. Every later press
                        // explains the prerequisite instead.
                        result = _updatePresses == 1
                            ? "Скачивание обновления началось. Запустите скачанный файл, перезагрузите компьютер и нажмите «Проверить ещё раз»." + ArchHint()
                            : "Если KB4474419 не ставится — сначала поставьте KB4490628 (ссылка открыта), перезагрузитесь и повторите." + ArchHint();
                    }
                    else
                    {
                        result = "Страница загрузки открыта. Скачайте Sylevik и установите поверх — входить заново не нужно. Если страница не открылась, нажмите «Скопировать ссылку на загрузку» и откройте ссылку в другом браузере.";
                    }
                    _lastOpenedLink = target;
                    _linkOpened = true;
                    _fixButton.Text = CurrentFixLabel;
                    ShowResult(result, Brand.TextMuted);
                    // Preview skips the launch but still updates the state, so it shows the label
                    // and text that come after a press. The launch comes after the text, so its
                    // own failure line (link copied instead) is the one left on screen.
                    if (!_preview)
                    {
                        OpenLink(target);
                    }
                    return;
                }
            }
            // Once the page has been opened, the next press reaches the switch default and
            // rechecks.
            if (_diagnosis.Fix == TunnelFixKind.WindowsUpdatePanel && !_linkOpened)
            {
                _linkOpened = true;
                _fixButton.Text = CurrentFixLabel;
                ShowResult("Центр обновления Windows открыт. Установите все предложенные обновления, перезагрузите компьютер и нажмите «Проверить ещё раз».", Brand.TextMuted);
                // After the text, so a failed launch leaves its own line on screen.
                if (!_preview)
                {
                    OpenWindowsUpdate();
                }
                return;
            }
            // "Выключить" copies the extension's page address and opens the browser there
            // when it can be opened directly
            if (_diagnosis.Fix == TunnelFixKind.OpenExtensions && !_linkOpened)
            {
                string address = _diagnosis.Link;
                // A verdict without a browser slug takes it from the extension page address.
                string slug = string.IsNullOrEmpty(_diagnosis.BrowserSlug)
                    ? BrowserExtensionsPage.SlugFromAddress(address)
                    : _diagnosis.BrowserSlug;
                bool direct = BrowserExtensionsPage.OpensDirectly(slug, address);
                bool copied = false;
                bool launched = false;
                if (!_preview)
                {
                    if (!string.IsNullOrEmpty(address))
                    {
                        try
                        {
                            Clipboard.SetText(address);
                            copied = true;
                        }
                        catch (Exception copyError)
                        {
                            AppLog.Write("browser_ext_copy_fail " + copyError.GetType().Name);
                        }
                    }
                    // The address is passed to the browser only when that page can be opened
                    // directly. Otherwise the browser starts bare and the copied address is the
                    // way in.
                    launched = LaunchBrowser(slug, direct ? address : null, _diagnosis.BrowserProfile);
                }
                else
                {
                    // Preview counts the launch as done, so the note shows the success wording.
                    launched = true;
                }
                _linkOpened = true;
                _fixButton.Text = CurrentFixLabel;
                ShowResult(BrowserOpenNote(direct, copied, launched, address,
                    BrowserExtensionPolicy.BrowserTitle(slug), _diagnosis.BrowserProfile), Brand.TextMuted);
                return;
            }
            // Preview never restarts, repairs, switches mode or rechecks.
            if (_preview)
            {
                return;
            }
            // Download or WindowsUpdate without a link, and any kind whose page is already open,
            // land in the default branch and recheck.
            switch (_diagnosis.Fix)
            {
                case TunnelFixKind.Elevate:
                    RestartElevated();
                    break;
                case TunnelFixKind.Repair:
                    BeginRepair();
                    break;
                case TunnelFixKind.SwitchMode:
                    SwitchToOtherMode();
                    break;
                default:
                    BeginRecheck();
                    break;
            }
        }

        private static bool LaunchBrowser(string slug, string address, string profile)
        {
            Exception last = null;
            // each launch attempt in order; the first that starts wins
            foreach (BrowserLaunch attempt in BrowserExtensionsPage.AttemptsFor(slug, address, profile))
            {
                try
                {
                    // The first attempt that starts without throwing wins. Nothing checks that the
                    // page really appeared.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = attempt.FileName,
                        Arguments = attempt.Arguments ?? string.Empty,
                        UseShellExecute = attempt.UseShellExecute
                    });
                    return true;
                }
                catch (Exception error)
                {
                    last = error;
                }
            }
            // "not_found" means the attempt list was empty.
            AppLog.Write("browser_ext_launch_fail " + (last == null ? "not_found" : last.GetType().Name));
            return false;
        }

        internal static string BrowserOpenNote(bool direct, bool copied, bool launched,
            string address, string browserTitle = null, string profile = null)
        {
            // the browser's real name when the policy pinned it
            bool named = !string.IsNullOrEmpty(browserTitle);
            string title = named ? browserTitle : "браузер";
            string place = named ? "в " + browserTitle : "в вашем браузере";
            // An empty profile, or "Default" in any case, is left out of the sentence.
            string profilePart = string.IsNullOrEmpty(profile) || string.Equals(profile, "Default", StringComparison.OrdinalIgnoreCase)
                ? string.Empty : " (профиль «" + profile + "»)";
            // A failed launch is reported first, whether or not the page could open directly.
            if (!launched)
            {
                return copied
                    ? "Не нашли, чем открыть " + title + ". Адрес скопирован — откройте " + title + " сами и вставьте его в адресную строку: Ctrl+L, Ctrl+V, Enter."
                    : "Не нашли, чем открыть " + title + ". Откройте его сами и перейдите на " + (address ?? "страницу дополнений") + ".";
            }
            if (direct)
            {
                return "Открыли окно дополнения " + place + profilePart + " — выключатель там. Если браузер написал, что страница заблокирована, дополнение уже выключено. Открылось не то окно — нажмите Ctrl+L, Ctrl+V и Enter: адрес уже скопирован.";
            }
            if (copied)
            {
                return "Открыли " + title + profilePart + " и скопировали адрес страницы дополнений. Вставьте его в адресную строку: Ctrl+L, затем Ctrl+V и Enter.";
            }
            return "Открыли " + title + profilePart + ". Перейдите в нём на " + (address ?? "страницу дополнений") + " и выключите дополнение.";
        }

        // Copies exactly what the main button opens — never a guessed file.
        private string CopyLinkTarget
        {
            // After a press, this is the link that press opened, which may be the prerequisite.
            // Before any press it is the verdict's link.
            get { return string.IsNullOrEmpty(_lastOpenedLink) ? _diagnosis.Link : _lastOpenedLink; }
        }

        private void OnCopyLinkClick()
        {
            if (_busy)
            {
                return;
            }
            if (!_preview)
            {
                try
                {
                    Clipboard.SetText(CopyLinkTarget);
                }
                catch (Exception error)
                {
                    AppLog.Write("copy_link_fail " + error.GetType().Name + ": " + error.Message);
                    ShowResult("Скопировать не удалось. Адрес файла: " + CopyLinkTarget, Brand.Warn);
                    // On failure the address is shown in the text instead, and the main button
                    // keeps its label.
                    return;
                }
            }
            // having the address is a reason to have opened it
            _linkOpened = true;
            _fixButton.Text = CurrentFixLabel;
            ShowResult("Ссылка скопирована." + ArchHint(), Brand.TextMuted);
        }

        // The user agrees to continue on the browser-only fallback instead of upgrading. The
        // window only closes once the settings actually follow, and the decision is written
        // to the log.
        private void OnContinueInBrowserClick()
        {
            if (_busy || _preview)
            {
                return;
            }
            Func<string> apply = ContinueInBrowser;
            if (apply == null)
            {
                return;
            }
            string failure;
            try
            {
                // Null means the switch took effect. Any other string is the text shown to the
                // user.
                failure = apply();
            }
            catch (Exception error)
            {
                AppLog.Write("browser_continue_fail " + error.GetType().Name + ": " + error.Message);
                // A thrown error is turned into the manual settings route for the browser-only
                // mode.
                failure = "Не удалось переключить режим. Откройте «Настройки» → «Что идёт через VPN» и выберите «" + AppSettings.ModeTitle(ConnectionMode.BrowserOnly) + "».";
            }
            if (failure != null)
            {
                ShowResult(failure, Brand.Danger);
                return;
            }
            AppLog.Write("mode_kept_browser_only from the tunnel fix screen");
            Repaired = true;
            Close();
        }

        // Privilege cannot be granted from a window that started without it: the same program
        // relaunches elevated, and a refusal is said so.
        private void RestartElevated()
        {
            try
            {
                // Starting with the "runas" verb through the shell brings up the Windows elevation
                // prompt. Refusing it throws, which lands in the catch below.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    UseShellExecute = true,
                    Verb = "runas"
                });
            }
            catch (Exception error)
            {
                AppLog.Write("elevate_fail " + error.GetType().Name + ": " + error.Message);
                ShowResult("Windows не дала перезапустить программу с правами администратора.", Brand.Danger);
                return;
            }
            AppLog.Write("elevate_requested");
            // Exit only after the elevated start succeeded. A refusal keeps this instance running.
            Application.Exit();
        }

        // The same rewrite the tray's "Что идёт через VPN" uses, only on the user's own click.
        // A failure keeps the window open and says so; it never claims a switch it could
        // not finish.
        private void SwitchToOtherMode()
        {
            Func<string> apply = SwitchMode;
            if (apply == null)
            {
                // Without a delegate the manual route is shown as a caution. A thrown switch shows
                // the same text as danger.
                ShowResult(ManualSwitchHint, Brand.Warn);
                return;
            }
            string failure;
            try
            {
                failure = apply();
            }
            catch (Exception error)
            {
                AppLog.Write("mode_switch_fail " + error.GetType().Name + ": " + error.Message);
                failure = ManualSwitchHint;
            }
            if (failure != null)
            {
                ShowResult(failure, Brand.Danger);
                return;
            }
            AppLog.Write("mode_switched_to_full_tunnel from the proxy block screen");
            Repaired = true;
            Close();
        }

        private void BeginRepair()
        {
            Func<string> repair = Repair;
            if (repair == null)
            {
                // Without a repair delegate the press becomes a recheck.
                BeginRecheck();
                return;
            }
            SetBusy(true, DownloadBusyLabel);
            ShowResult("Скачиваем установщик с сервера Sylevik и проверяем контрольную сумму.", Brand.TextMuted);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string failure;
                try
                {
                    // Runs on a thread-pool thread. Null means the installer was started.
                    failure = repair();
                }
                catch (Exception error)
                {
                    AppLog.Write("tunnel_repair_fail " + error.GetType().Name + ": " + error.Message);
                    failure = "Не удалось скачать установщик — проверьте интернет и повторите.";
                }
                string captured = failure;
                OnUi(new MethodInvoker(delegate
                {
                    // The label is restored from the current state rather than from before the
                    // press.
                    SetBusy(false, CurrentFixLabel);
                    if (captured == null)
                    {
                        ShowResult("Установщик запущен. Sylevik закроется и обновится сама.", Brand.Success);
                        return;
                    }
                    ShowResult(captured, Brand.Danger);
                }));
            });
        }

        private void BeginRecheck()
        {
            Func<TunnelDiagnosis> recheck = Recheck;
            // Without a recheck delegate the press does nothing: no busy state and no result line.
            if (recheck == null)
            {
                return;
            }
            SetBusy(true, BusyLabel);
            // a plain retry verdict that turns available closes the window by itself
            bool retryPressed = !ProxyCapability.IsMine(_diagnosis)
                && !BrowserProxyPolicy.IsMine(_diagnosis)
                && (_diagnosis.Fix == TunnelFixKind.Retry || _diagnosis.Reason == TunnelBlockReason.TunnelUnavailableOnThisWindows);
            ThreadPool.QueueUserWorkItem(delegate
            {
                TunnelDiagnosis result;
                try
                {
                    result = recheck();
                }
                catch (Exception error)
                {
                    AppLog.Write("tunnel_recheck_fail " + error.GetType().Name + ": " + error.Message);
                    result = null;
                }
                TunnelDiagnosis captured = result;
                OnUi(new MethodInvoker(delegate
                {
                    SetBusy(false, CurrentFixLabel);
                    if (captured == null)
                    {
                        ShowResult("Проверить не удалось. Попробуйте ещё раз.", Brand.Danger);
                        return;
                    }
                    if (captured.Available)
                    {
                        // The diagnosis is applied before closing, so Repaired is already true
                        // when the window closes.
                        ApplyDiagnosis(captured);
                        if (retryPressed)
                        {
                            AppLog.Write("tunnel_retry_from_fix_screen");
                            Close();
                            return;
                        }
                        ShowResult(captured.SuccessNote, Brand.Success);
                        return;
                    }
                    // A changed cause is a new verdict: show it, because it names what to
                    // do now.
                    if (!string.Equals(captured.Code, _diagnosis.Code, StringComparison.Ordinal))
                    {
                        ApplyDiagnosis(captured);
                        return;
                    }
                    // Still blocking, same verdict — say it, and say what a press means
                    // now. Otherwise the only button relabelled itself with no sentence
                    // to explain it.
                    if (_diagnosis.Fix == TunnelFixKind.WindowsUpdate)
                    {
                        // Clearing the flag makes the next press download again with the
                        // incremented press count, which opens the prerequisite link.
                        _linkOpened = false;
                        _fixButton.Text = CurrentFixLabel;
                        ShowResult("Пока без изменений. Если вы только что поставили обновление — нужна перезагрузка компьютера. Если ещё не поставили — нажмите «" + _diagnosis.FixLabel + "» ещё раз; если обновление не ставится, та же кнопка скачает подготовительное KB4490628." + ArchHint(), Brand.Warn);
                    }
                    else
                    {
                        ShowResult("Пока без изменений. Если вы только что поставили обновление — нужна перезагрузка компьютера.", Brand.Warn);
                    }
                }));
            });
        }

        // Write to support becomes useless once the condition it exists for is gone, or once
        // the report is sent — then the button closes the window.
        private void OnSupportClick()
        {
            // Checked before the busy guard, so once the report is sent or the tunnel is
            // available, the button always closes.
            if (_diagnosis.Available || _supportSent)
            {
                Close();
                return;
            }
            if (_busy || _preview)
            {
                return;
            }
            Func<TunnelDiagnosis, string> build = BuildReport;
            Func<string, string> send = SendReport;
            // Without both delegates the press opens the logs instead of sending.
            if (build == null || send == null)
            {
                Action show = ShowLogs;
                if (show != null)
                {
                    show();
                }
                return;
            }
            _supportButton.Enabled = false;
            _supportButton.Text = SupportBusyLabel;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string failure;
                try
                {
                    // The report is built and sent on the worker thread. Null from send means it
                    // was delivered.
                    failure = send(build(_diagnosis));
                }
                catch (Exception error)
                {
                    AppLog.Write("support_report_fail " + error.GetType().Name + ": " + error.Message);
                    failure = "Не удалось отправить — проверьте интернет и повторите.";
                }
                string captured = failure;
                OnUi(new MethodInvoker(delegate
                {
                    // Re-enabled in both cases. After success the next press closes the window.
                    _supportButton.Enabled = true;
                    if (captured == null)
                    {
                        _supportSent = true;
                        _supportButton.Text = SupportDoneLabel;
                        ShowResult("Отправлено вместе с журналом. Ответ придёт в «Поддержку» — закрывать программу не нужно.", Brand.Success);
                        return;
                    }
                    _supportButton.Text = SupportLabel;
                    ShowResult(captured, Brand.Danger);
                }));
            });
        }

        private void SetBusy(bool busy, string label)
        {
            _busy = busy;
            _fixButton.Enabled = !busy;
            // The caller passes the label because busy text differs between checking and
            // downloading. Clearing busy passes CurrentFixLabel.
            _fixButton.Text = label;
            _supportButton.Enabled = !busy;
        }

        private void ShowResult(string text, Color color)
        {
            _result.Ink = color;
            // Null clears the line. Layout runs again because the result height changes the body.
            _result.Text = text ?? string.Empty;
            LayoutContent();
        }

        internal Color ResultInkForTest { get { return _result == null ? Color.Empty : _result.Ink; } }

        // Names the file for this machine's architecture; empty whenever it is unknown.
        private static string ArchHint()
        {
            string arch = CurrentOsArch();
            if (string.Equals(arch, "x64", StringComparison.OrdinalIgnoreCase))
            {
                // The leading space is there because this is appended to a sentence. Any value
                // other than x64 or x86 adds nothing.
                return " Этому компьютеру нужен файл для 64-разрядной Windows (x64).";
            }
            if (string.Equals(arch, "x86", StringComparison.OrdinalIgnoreCase))
            {
                return " Этому компьютеру нужен файл для 32-разрядной Windows (x86).";
            }
            return string.Empty;
        }

        // Which update a link points at, so the log names the kind rather than the address.
        internal static string LinkKind(string url)
        {
            string lower = (url ?? string.Empty).ToLowerInvariant();
            // Only the update's identifier reaches the log, never the address. A URL containing
            // both identifiers reports the first.
            if (lower.Contains("kb4474419")) return "kb4474419";
            if (lower.Contains("kb4490628")) return "kb4490628";
            return "other";
        }

        // Empty (ArchHint appends nothing) whenever the probe run did not happen.
        private static string CurrentOsArch()
        {
            try
            {
                // Any exception while reading the environment counts as unknown.
                return TunnelGate.Environment == null ? string.Empty : TunnelGate.Environment.OsArch ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // Control Panel's Windows Update page.
        private void OpenWindowsUpdate()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "control.exe",
                    Arguments = "/name Microsoft.WindowsUpdate",
                    UseShellExecute = true
                });
            }
            catch (Exception error)
            {
                AppLog.Write("open_windows_update_fail " + error.GetType().Name);
                ShowResult("Не удалось открыть Центр обновления. Откройте его вручную: «Пуск» → «Панель управления» → «Центр обновления Windows».", Brand.Warn);
            }
        }

        // PaymentPageOpen's launcher ladder, then copy-and-tell.
        private void OpenLink(string url)
        {
            // An empty link opens nothing and logs nothing.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            Exception last = null;
            foreach (BrowserLaunch attempt in PaymentPageOpen.AttemptsFor(url))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = attempt.FileName,
                        Arguments = attempt.Arguments ?? string.Empty,
                        UseShellExecute = attempt.UseShellExecute,
                    });
                    // Evidence the page left this process — which page is never a log line.
                    AppLog.Write("fix_link_opened " + LinkKind(url));
                    return;
                }
                catch (Exception error)
                {
                    last = error;
                }
            }
            // An empty attempt list still produces a log line.
            Exception failure = last ?? new InvalidOperationException("no launcher");
            AppLog.Write("open_link_fail " + failure.GetType().Name + ": " + failure.Message);
            try
            {
                // If copying also throws, the result line is left as it was.
                Clipboard.SetText(url);
                ShowResult("Браузер не открылся — ссылка скопирована в буфер обмена.", Brand.Warn);
            }
            catch (Exception)
            {
            }
        }

        // A check still in flight must not reach a window whose Close already disposed it.
        private void OnUi(MethodInvoker action)
        {
            // Background work can finish after the window is closed. It is dropped once the form
            // is disposed or has no handle.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                // The handle can be destroyed between the check and this call. Both exceptions are
                // swallowed because an unhandled exception on a thread-pool thread ends the
                // process.
                BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            LayoutContent();
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Opening the browser's extension page is started for the user here: deferred to
            // the show so it happens once, after the window stands.
            if (!PerformFixOnShown)
            {
                return;
            }
            // The flag is cleared before acting, so a second Shown never repeats the press.
            PerformFixOnShown = false;
            if (_diagnosis.Fix == TunnelFixKind.OpenExtensions && !_linkOpened)
            {
                // Posted rather than called, so the press runs after Shown handling has returned
                // and the window is on screen.
                OnUi(new MethodInvoker(OnFixClick));
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (WheelAt(e.Location, e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is swallowed while work is in flight, so the window stays open until the
            // result comes back.
            if (keyData == Keys.Escape && _busy)
            {
                return true;
            }
            if (keyData == Keys.Escape && !Closable)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
