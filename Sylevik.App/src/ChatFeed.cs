/*
 * Draws a scrollable chat transcript as an owner-painted WinForms control and turns clicks on it
 * into events. SetItems flattens a message list into Row objects: day separators, centered local
 * notes, message bubbles and at most one trailing failed-send bubble. It then calls Relayout,
 * whose Measure pass stores each row's Y, height and inner rectangles in content coordinates.
 * OnPaint and the Hit* methods reuse those stored rectangles, shifted up by _scrollY, so rows must
 * be measured before they are painted or hit-tested. With no rows, the control paints either a
 * loading skeleton or an empty-state invite whose topic-card rectangles are recorded while
 * painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Sylevik.Core;
using S = System.Math;

namespace Sylevik.App
{
    /// <summary>Скролл-лента чата. Без отступов слева и справа: входящее
    /// прижато к левому краю, исходящее — к правому.</summary>
    internal sealed class ChatFeed : Control
    {
        /// <summary>
        /// Horizontal margin used for centered notes, the skeleton's right bar and the empty-state
        /// topic grid.
        /// </summary>
        private const int SidePad = 6;
        private const int ColumnPad = 0;         // отступ колонки от краёв панели
        private const int TopPad = 2;
        private const int BottomPad = 10;
        /// <summary>
        /// Upper bound on a bubble's width. Measure takes the smaller of this and the width
        /// available to the row.
        /// </summary>
        private const int MaxBubbleWidth = 460;
        private const int AvatarSize = 26;
        private const int AvatarGutter = 10;     // зазор между аватаром и пузырём
        private const int BubblePadX = 14;
        private const int BubblePadTop = 10;
        private const int BubblePadBottom = 8;
        private const int RadiusOuter = 16;
        /// <summary>
        /// A corner inside a run of same-sender bubbles gets this smaller radius, so consecutive
        /// bubbles look joined on the tail side.
        /// </summary>
        private const int RadiusInner = 6;       // угол со стороны хвоста
        private const int GroupGap = 14;         // отступы между группами
        private const int TightGap = 3;
        private const int NameGap = 4;
        private const int DayPillHeight = 24;
        private const int DayGapTop = 16;
        private const int DayGapBottom = 6;
        /// <summary>
        /// Pixels scrolled per wheel notch in ScrollByWheel.
        /// </summary>
        private const int WheelStep = 54;
        private const int ImageGap = 6;
        internal const int MaxImageWidth = 234;  // 360 × 0.65
        internal const int MaxImageHeight = 168;
        private const int ImageRadius = 10;
        /// <summary>
        /// Lower bound for both sides of an image box and for a file card's width.
        /// </summary>
        private const int MinImageSide = 48;
        private const int PlatePad = 8;          // внутренний отступ карточки файла
        private const int PlateIconGap = 10;
        private const int PlateLineGap = 2;
        /// <summary>
        /// Used in three places: the minimum file-icon square, the left indent of incoming bubbles,
        /// and the vertical step between wrapped lines of action buttons.
        /// </summary>
        private const int PlateMinIcon = 36;
        private const int PlateMinWidth = 200;
        private const int PlateRadius = 10;
        internal const string FileGoneText = "Файл удалён — прошло больше 90 дней";
        private const int NearBottomSlack = 48;  // «у дна» считается в пределах этого зазора
        /// <summary>
        /// Besides being the button height, this is the extra width Measure adds to every bubble
        /// around its content, and the scrollbar's SmallChange.
        /// </summary>
        private const int ActionHeight = 28;
        private const int ActionPadX = 12;
        private const int ActionGap = 8;
        private const int ActionGapTop = 6;
        /// <summary>
        /// Extra width reserved on the left of a button whose state shows a check or cross badge.
        /// </summary>
        private const int ActionBadgeSpace = 16;
        private const int NotePad = 10;          // внутренний отступ плашки
        private const int NoteGap = 10;          // зазор над плашкой
        private const int NoteMaxWidth = 420;
        /// <summary>
        /// Used wherever text must wrap inside a fixed width. Both flag sets keep '&amp;' literal
        /// and drop TextRenderer's default side padding, so measuring and drawing stay consistent.
        /// </summary>
        private const TextFormatFlags WrapFlags =
            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        /// <summary>
        /// Used for unconstrained single-width measurement: how wide the text would be with no
        /// wrapping.
        /// </summary>
        private const TextFormatFlags NaturalFlags =
            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        /// <summary>
        /// Right-hand scrollbar. It is shown only when the measured content is taller than the
        /// control, and its Value mirrors _scrollY in both directions.
        /// </summary>
        private readonly Sylevik.App.Ui.ThinScrollBar _bar;
        /// <summary>
        /// Total content height from the last Measure, including TopPad and BottomPad.
        /// </summary>
        private int _contentHeight;
        /// <summary>
        /// Vertical scroll offset. Every stored rectangle is shifted up by this when painting and
        /// hit-testing, and SetScroll keeps it within 0 to contentHeight minus the client height.
        /// </summary>
        private int _scrollY;
        /// <summary>
        /// When there are no rows, this chooses the skeleton over the empty invite. It also turns
        /// off topic hit-testing.
        /// </summary>
        private bool _loading;
        /// <summary>Рендерер подтягивает фото по Ид. Нет картинки —
        /// заглушка, и фоновая подгрузка потом достраивает ленту.</summary>
        public Func<string, Image> ImageProvider;
        private const int RetryButtonHeight = 22;
        /// <summary>
        /// Raised on a left mouse-up over the retry button of the failed-send row.
        /// </summary>
        public event EventHandler RetryRequested;
        /// <summary>
        /// Receives the Id of the attachment image that was clicked.
        /// </summary>
        public event System.Action<string> AttachmentClicked;
        /// <summary>Щелчок по доступному файлу. Файл, удалённый через 90 дней,
        /// события не даёт.</summary>
        public event Action<ChatFile> FileClicked;
        /// <summary>Главная страница пустой ленты. Открытое поле без одного слова
        /// оставляло первую минуту в недоумении.</summary>
        internal const string EmptyTitle = "Чем помочь?";
        /// <summary>
        /// Body text under the empty-state title, wrapped to the column width computed by
        /// LayoutEmpty.
        /// </summary>
        internal const string EmptyText = "Опишите, что случилось, — ответим прямо здесь. Можно приложить снимок экрана.";
        /// <summary>
        /// Topic-card size and spacing before DPI scaling. PaintEmpty multiplies these by the
        /// control's scale factor.
        /// </summary>
        internal const int TopicWidth = 152;
        internal const int TopicHeight = 84;
        internal const int TopicGap = 12;
        /// <summary>
        /// Backing field for EmptyNote. Null or empty means no extra line is drawn.
        /// </summary>
        private string _emptyNote;
        /// <summary>
        /// Display-ordered rows rebuilt by every SetItems call. Row geometry is filled in by
        /// Measure.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        /// <summary>Кнопка действия под сообщением, на которую сейчас указывает
        /// курсор. -1 — указатель не над кнопкой.</summary>
        private int _hoverActionRow = -1;
        /// <summary>
        /// Index into the hovered row's Actions. It is valid only together with _hoverActionRow,
        /// and both are -1 when nothing is hovered.
        /// </summary>
        private int _hoverActionIndex = -1;
        /// <summary>
        /// Filled only by PaintEmpty. Until the empty state has been painted once, it is empty, so
        /// HitTopic finds nothing.
        /// </summary>
        private Rectangle[] _topicRects = new Rectangle[0];
        /// <summary>
        /// Index into Topics of the card under the cursor, or -1. PaintTopic uses it to pick the
        /// hover background.
        /// </summary>
        private int _hoverTopic = -1;
        /// <summary>Щелчок по кнопке действия в состоянии «Готова к нажатию».</summary>
        public event Action<ChatAction> ActionClicked;

        /// <summary>
        /// Turns on double-buffered, fully custom painting and repaint on resize. The control is
        /// made non-selectable so clicks do not take focus. The scrollbar's ValueChanged handler
        /// copies its value into _scrollY, so dragging the bar scrolls the feed.
        /// </summary>
        public ChatFeed()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Sylevik.App.Ui.Brand.Bg;
            Font = Sylevik.App.Ui.Brand.FontBody;
            _bar = new Sylevik.App.Ui.ThinScrollBar { Visible = false, SmallChange = ActionHeight,
                BackColor = Sylevik.App.Ui.Brand.Bg };
            _bar.ValueChanged += delegate { _scrollY = _bar.Value; Invalidate(); };
            Controls.Add(_bar);
        }

        /// <summary>
        /// Measures the distance from the current offset to the largest valid offset. For example,
        /// content 1000 and client 400 give a maximum of 600; at _scrollY 560 the distance is 40,
        /// which is within 48, so it is true. Content shorter than the control always counts as at
        /// the bottom.
        /// </summary>
        public bool IsNearBottom
        {
            get { return S.Max(0, _contentHeight - ClientSize.Height) - _scrollY <= NearBottomSlack; }
        }

        /// <summary>
        /// Convenience overload: without a state callback, every action button starts as Ready.
        /// </summary>
        public void SetItems(IList<ChatMessage> messages, string failedText, int failedPhotos, bool loading)
        {
            SetItems(messages, failedText, failedPhotos, loading, null);
        }

        /// <summary>
        /// Convenience overload that reports no failed files.
        /// </summary>
        public void SetItems(IList<ChatMessage> messages, string failedText, int failedPhotos,
            bool loading, Func<ChatAction, ChatActionState> actionState)
        {
            SetItems(messages, failedText, failedPhotos, 0, loading, actionState);
        }

        /// <summary>
        /// Rebuilds _rows from the messages in list order, inserting a day row whenever the local
        /// date changes, then appends a failed-send row if anything failed, and relays out. Hover
        /// state is reset because row and action indices change. A null list is treated as empty.
        /// </summary>
        public void SetItems(IList<ChatMessage> messages, string failedText, int failedPhotos,
            int failedFiles, bool loading, Func<ChatAction, ChatActionState> actionState)
        {
            _loading = loading;
            _rows.Clear();
            _hoverActionRow = -1;
            _hoverActionIndex = -1;
            // MinValue is a sentinel, so the first message always gets a day separator above it.
            DateTime lastDay = DateTime.MinValue;
            int count = messages == null ? 0 : messages.Count;
            for (int i = 0; i < count; i++)
            {
                ChatMessage m = messages[i];
                // Timestamps with a year of 2000 or earlier are treated as missing. ToLocal maps
                // them to the current time, so such messages fall under today's separator and get
                // no time label.
                DateTime local = ToLocal(m.TsUtc);
                DateTime day = local.Date;
                if (lastDay == DateTime.MinValue || day != lastDay)
                {
                    _rows.Add(Row.Day(day));
                    lastDay = day;
                }
                // Local notes become centered note rows with no sender, time or actions.
                // SameGroupRow never groups a note with its neighbours, so the message after a
                // note always starts a new group.
                if (m.LocalNote)
                {
                    _rows.Add(Row.Note(m.Text ?? string.Empty));
                    continue;
                }
                // Neighbours are taken from the raw list rather than from _rows. A bubble is First
                // or Last when the neighbour is absent, from the other side, on another day, more
                // than ten minutes away, or a note.
                ChatMessage prev = i == 0 ? null : messages[i - 1];
                ChatMessage next = i == count - 1 ? null : messages[i + 1];
                Row row = new Row
                {
                    Mine = m.FromUser,
                    Text = m.Text ?? string.Empty,
                    Attachments = m.HasAttachments ? m.Attachments.ToArray() : null,
                    Files = m.HasFiles ? m.Files.ToArray() : null,
                    Time = HasTimestamp(m.TsUtc) ? local.ToString("HH:mm", CultureInfo.InvariantCulture) : string.Empty,
                    First = prev == null || !SameGroupRow(prev, m),
                    Last = next == null || !SameGroupRow(m, next)
                };
                // Only incoming messages get buttons. Their states are a snapshot taken here, so a
                // state change is shown only after SetItems is called again.
                if (!m.FromUser && m.HasActions)
                {
                    row.Actions = m.Actions.ToArray();
                    row.ActionStates = new ChatActionState[row.Actions.Length];
                    for (int a = 0; a < row.Actions.Length; a++)
                    {
                        row.ActionStates[a] = actionState == null
                            ? ChatActionState.Ready : actionState(row.Actions[a]);
                    }
                }
                _rows.Add(row);
            }
            // The failed row is always an outgoing, stand-alone bubble at the very end. Its text
            // is failedText, then a newline, then the count summary, and either part is omitted
            // when empty.
            if (failedPhotos > 0 || failedFiles > 0 || !string.IsNullOrEmpty(failedText))
            {
                string text = failedText ?? string.Empty;
                string summary = FailedCountNote(failedPhotos, failedFiles);
                if (summary.Length > 0) text = text.Length > 0 ? text + "\n" + summary : summary;
                _rows.Add(new Row { Mine = true, Failed = true, First = true, Last = true,
                    Text = text, Time = string.Empty });
            }
            // Recomputes geometry immediately, so painting and hit-testing see the new rows.
            Relayout();
        }

        /// <summary>Итог неотправленных вложений строкой: «Фото: … · Файлы: …».</summary>
        internal static string FailedCountNote(int photos, int files)
        {
            var parts = new System.Collections.Generic.List<string>(2);
            if (photos > 0) parts.Add("Фото: " + photos.ToString(CultureInfo.InvariantCulture));
            if (files > 0) parts.Add("Файлы: " + files.ToString(CultureInfo.InvariantCulture));
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Moves to the largest valid offset. SetScroll clamps it to 0 when the content fits.
        /// </summary>
        public void ScrollToBottom()
        {
            SetScroll(S.Max(0, _contentHeight - ClientSize.Height));
        }

        /// <returns>False — скроллинга нет, и колёсико уходит выше.</returns>
        public bool ScrollByWheel(int delta)
        {
            if (_contentHeight <= ClientSize.Height) return false;
            int notches = delta / 120;
            if (notches == 0) notches = delta > 0 ? 1 : -1;
            SetScroll(_scrollY - notches * WheelStep);
            return true;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Sampled before Relayout, because relayout changes content height and would make a
            // feed that was at the bottom look scrolled up.
            bool wasAtBottom = IsNearBottom;
            Relayout();
            if (wasAtBottom) ScrollToBottom();
        }

        /// <summary>
        /// Re-measures at the current width and updates the scrollbar. A zero-sized control, such
        /// as a minimized one, keeps its previous layout. Content is always measured with the bar's
        /// width reserved, even while the bar is hidden, so showing the bar never changes the line
        /// wrapping.
        /// </summary>
        private void Relayout()
        {
            if (Width <= 0 || Height <= 0) return;
            int contentWidth = S.Max(120, Width - _bar.Width);
            int total = Measure(contentWidth);
            // Compared with the full Height, so the bar appears only when content overflows.
            bool needBar = total > Height;
            _contentHeight = total;
            _bar.Bounds = new Rectangle(Width - _bar.Width, 0, _bar.Width, Height);
            _bar.Visible = needBar;
            if (needBar)
            {
                // The page size is one control height. Maximum is content height minus one, so the
                // bar's range matches the content.
                _bar.LargeChange = S.Max(1, Height);
                _bar.Maximum = S.Max(0, _contentHeight - 1);
            }
            // Re-clamps the old offset against the new content height, so shrinking content cannot
            // leave the view beyond the end.
            SetScroll(_scrollY);
            Invalidate();
        }

        /// <summary>
        /// Clamps to the valid range and syncs the bar only when its value differs. Because of that
        /// check, the bar's ValueChanged handler does not start another round here.
        /// </summary>
        private void SetScroll(int value)
        {
            int max = S.Max(0, _contentHeight - ClientSize.Height);
            if (value < 0) value = 0;
            if (value > max) value = max;
            _scrollY = value;
            if (_bar.Visible && _bar.Value != value) _bar.Value = value;
            Invalidate();
        }

        /// <summary>
        /// Walks the rows top to bottom, accumulating y, and stores each row's position and
        /// sub-rectangles in content coordinates. Images and file cards are first sized at the
        /// origin and moved once the bubble's x is known. Returns the total height including the
        /// bottom padding.
        /// </summary>
        private int Measure(int width)
        {
            int y = TopPad;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                if (row.IsDay)
                {
                    row.Y = y;
                    // Every day row is 16 + 24 + 6 = 46 pixels tall. The pill itself is positioned
                    // in PaintDay.
                    row.Height = DayGapTop + DayPillHeight + DayGapBottom;
                    y += row.Height;
                    continue;
                }
                if (row.IsNote)
                {
                    // For example, at width 800 the note is min(420, max(120, 788)) = 420 wide
                    // with 400 for text, and it is centered at x = 190.
                    int noteWidth = S.Min(NoteMaxWidth, S.Max(120, width - SidePad * 2));
                    int noteTextWidth = S.Max(40, noteWidth - NotePad * 2);
                    int noteTextHeight = TextRenderer.MeasureText(row.Text, MetaFont,
                        new Size(noteTextWidth, 4000), WrapFlags).Height + NotePad * 2;
                    row.Y = y;
                    row.Bubble = new Rectangle((width - noteWidth) / 2, y + NoteGap, noteWidth, noteTextHeight);
                    row.TextRect = new Rectangle(row.Bubble.X + NotePad, row.Bubble.Y + NotePad,
                        noteTextWidth, noteTextHeight - NotePad * 2);
                    row.Height = NoteGap + noteTextHeight;
                    y += row.Height;
                    continue;
                }
                // A new group gets the larger gap above it; continuation bubbles sit 3 pixels
                // below the previous one.
                int topGap = row.First ? GroupGap : TightGap;
                // Incoming bubbles start 36 pixels from the left, which leaves room for the
                // 26-pixel avatar painted at x 0. Outgoing bubbles have no indent.
                int iconSpace = row.Mine ? 0 : PlateMinIcon;
                int available = S.Max(120, width - iconSpace);
                int maxBubble = S.Min(MaxBubbleWidth, available);
                // Width 800, incoming: available 764, maxBubble min(460, 764) = 460, maxText 460 -
                // 28 = 432. Text whose single-line width fits keeps the bubble tight; longer text
                // wraps at 432.
                int maxText = S.Max(60, maxBubble - ActionHeight);
                Size natural = TextRenderer.MeasureText(
                    row.Text, Sylevik.App.Ui.Brand.FontBody, new Size(4000, 4000), NaturalFlags);
                int textWidth = S.Min(natural.Width, maxText);
                // The measuring width is forced to at least 1 before the wrapped-height
                // measurement.
                if (textWidth < 1) textWidth = 1;
                int textHeight = TextRenderer.MeasureText(
                    row.Text, Sylevik.App.Ui.Brand.FontBody, new Size(textWidth, 4000), WrapFlags).Height;
                bool hasApi = row.Attachments != null && row.Attachments.Length > 0;
                bool hasFiles = row.Files != null && row.Files.Length > 0;
                // A message with only media and no text gets a zero-size text box, so no blank
                // line is added under the images or cards.
                if ((hasApi || hasFiles) && row.Text.Length == 0) { textWidth = 0; textHeight = 0; }
                int imageWidth = 0;
                int imagesHeight = 0;
                // Images stack vertically with 6-pixel gaps. The widest one sets imageWidth, and
                // their heights plus gaps make imagesHeight.
                if (hasApi)
                {
                    row.AttachmentRects = new Rectangle[row.Attachments.Length];
                    for (int ai = 0; ai < row.Attachments.Length; ai++)
                    {
                        Size box = ImageBoxSize(row.Attachments[ai], maxText);
                        row.AttachmentRects[ai] = new Rectangle(0, 0, box.Width, box.Height);
                        imageWidth = S.Max(imageWidth, box.Width);
                        if (ai > 0) imagesHeight += ImageGap;
                        imagesHeight += box.Height;
                    }
                }
                else row.AttachmentRects = null;
                int clusterHeight = imagesHeight;
                // clusterHeight records where the file cards begin. For example, images of 168 and
                // 100 give 274; adding the 6-pixel gap gives 280, and the first card starts 280
                // pixels below the bubble's top padding.
                if (hasFiles)
                {
                    // Файлы — второй кластер внутри того же пузыря, ниже картинок.
                    if (imagesHeight > 0) { imagesHeight += ImageGap; clusterHeight = imagesHeight; }
                    row.FileRects = new Rectangle[row.Files.Length];
                    int plateWidth = 0;
                    for (int fi = 0; fi < row.Files.Length; fi++)
                    {
                        Size box = PlateSize(row.Files[fi], maxText);
                        row.FileRects[fi] = new Rectangle(0, 0, box.Width, box.Height);
                        plateWidth = S.Max(plateWidth, box.Width);
                        if (fi > 0) imagesHeight += ImageGap;
                        imagesHeight += box.Height;
                    }
                    // Карточки одной ширины.
                    for (int fi = 0; fi < row.FileRects.Length; fi++) row.FileRects[fi].Width = plateWidth;
                    imageWidth = S.Max(imageWidth, plateWidth);
                }
                else row.FileRects = null;
                // The gap between media and text is added only when both are present.
                if (imagesHeight > 0 && textHeight > 0) imagesHeight += ImageGap;
                int metaWidth = 0, metaHeight = 0;
                // A failed bubble's meta line holds the label, an 8-pixel gap and the retry
                // button. Its height is the taller of the button and a text line, plus 6.
                if (row.Failed)
                {
                    metaWidth = TextWidth("Не отправлено", MetaFont) + 8 + RetryButtonWidth();
                    metaHeight = S.Max(RetryButtonHeight, LineHeight(MetaFont)) + 6;
                }
                else if (row.Last && row.Time.Length > 0)
                {
                    metaWidth = TextWidth(row.Time, MetaFont);
                    metaHeight = TextRenderer.MeasureText(row.Time, MetaFont).Height + 4;
                }
                // The widest of text, meta and media, plus 28. Content starts 14 pixels in, so
                // each side gets 14. For example, 200 pixels of text makes a 228-wide bubble.
                int bubbleWidth = ActionHeight + S.Max(S.Max(textWidth, metaWidth), imageWidth);
                // For example, one text line of 19 pixels with a meta height of 20 gives 10 + 0 +
                // 19 + 20 + 8 = 57.
                int bubbleHeight = BubblePadTop + imagesHeight + textHeight + metaHeight + BubblePadBottom;
                // Outgoing bubbles are flush with the right edge of the content width, and
                // incoming ones sit at the avatar indent. The clamp keeps an overly wide bubble
                // from starting left of 0.
                int x = row.Mine ? width - bubbleWidth : iconSpace;
                if (x < 0) x = 0;
                int rowTop = y + topGap;
                row.Y = y;
                row.NameHeight = 0;
                row.Bubble = new Rectangle(x, rowTop, bubbleWidth, bubbleHeight);
                if (row.AttachmentRects != null)
                {
                    int cursor = rowTop + BubblePadTop;
                    for (int ai = 0; ai < row.AttachmentRects.Length; ai++)
                    {
                        Rectangle box = row.AttachmentRects[ai];
                        row.AttachmentRects[ai] = new Rectangle(x + BubblePadX, cursor, box.Width, box.Height);
                        cursor += box.Height + ImageGap;
                    }
                }
                if (row.FileRects != null)
                {
                    // При вложении файлы встают ниже картинок и выравнены точно так же.
                    int cursor = rowTop + BubblePadTop + clusterHeight;
                    for (int fi = 0; fi < row.FileRects.Length; fi++)
                    {
                        Rectangle box = row.FileRects[fi];
                        row.FileRects[fi] = new Rectangle(x + BubblePadX, cursor, box.Width, box.Height);
                        cursor += box.Height + ImageGap;
                    }
                }
                // Text starts below the whole media block, including the separating gap.
                row.TextRect = new Rectangle(
                    x + BubblePadX, rowTop + BubblePadTop + imagesHeight, textWidth, textHeight);
                // The meta line sits 4 pixels below the text and spans the bubble's inner width.
                // Its height is metaHeight minus the 4-pixel offset, so it is 0 when there is no
                // meta.
                row.MetaRect = new Rectangle(
                    x + BubblePadX, row.TextRect.Bottom + 4, bubbleWidth - ActionHeight, S.Max(0, metaHeight - 4));
                // The retry button is right-aligned on the meta line. Other rows get an empty
                // rectangle, which HitRetry ignores because it checks only failed rows.
                row.Retry = row.Failed
                    ? new Rectangle(row.MetaRect.Right - RetryButtonWidth(), row.MetaRect.Y,
                        RetryButtonWidth(), RetryButtonHeight)
                    : Rectangle.Empty;
                row.Height = topGap + bubbleHeight;
                // Buttons are placed below the bubble, starting at its left edge and flowing
                // right. The next button wraps to a new line when it would pass rowRight. The
                // first button of a line never wraps, even if it is wider than the row.
                if (row.Actions != null && row.Actions.Length > 0)
                {
                    row.ActionRects = new Rectangle[row.Actions.Length];
                    int rowLeft = row.Bubble.X;
                    int rowRight = iconSpace + available;
                    int ax = rowLeft;
                    int ay = row.Bubble.Bottom + ActionGapTop;
                    for (int n = 0; n < row.Actions.Length; n++)
                    {
                        int w = ActionWidth(row.Actions[n], row.ActionStates[n]);
                        if (ax > rowLeft && ax + w > rowRight)
                        {
                            ax = rowLeft;
                            // Wrapped lines step down by 36: the 28-pixel button plus 8 pixels of
                            // spacing.
                            ay += PlateMinIcon;
                        }
                        row.ActionRects[n] = new Rectangle(ax, ay, w, ActionHeight);
                        ax += w + ActionGap;
                    }
                    // The row grows by the whole button block. A single line adds 6 + 28 = 34
                    // pixels.
                    row.Height += (ay + ActionHeight) - row.Bubble.Bottom;
                }
                else row.ActionRects = null;
                y += row.Height;
            }
            return y + BottomPad;
        }

        /// <summary>Ширина кнопки: подпись плюс поля. У состояний «Готово»,
        /// «Недоступно» и «Ошибка» слева ещё место под значок.</summary>
        private static int ActionWidth(Sylevik.Core.ChatAction action, ChatActionState state)
        {
            string label = ActionLabel(action, state);
            int badge = state == ChatActionState.Done
                || state == ChatActionState.Unavailable || state == ChatActionState.Failed
                ? ActionBadgeSpace : 0;
            return TextWidth(label, ActionFont) + ActionPadX * 2 + badge;
        }

        /// <summary>Во время выполнения кнопка остаётся на своём месте, а к подписи
        /// добавляется многоточие.</summary>
        private static string ActionLabel(Sylevik.Core.ChatAction action, ChatActionState state)
        {
            string label = action == null || string.IsNullOrEmpty(action.Label)
                ? Sylevik.Core.ChatActions.DefaultLabel(action == null ? ChatActionKind.SendLogs : action.Kind)
                : action.Label;
            return state == ChatActionState.Busy ? label + "…" : label;
        }

        /// <summary>
        /// Width of the "Повторить" label in the pill font, plus 10 pixels on each side. Used both
        /// in layout and in placing the retry rectangle.
        /// </summary>
        private static int RetryButtonWidth()
        {
            return TextWidth("Повторить", Sylevik.App.Ui.Brand.FontPill) + 20;
        }

        /// <summary>
        /// Keeps the attachment's aspect ratio, or 4:3 when its size is unknown, inside a 234 × 168
        /// box. For example, 1600 × 900 (ratio 1.778) becomes 234 wide and 132 tall. 900 × 1600
        /// (0.5625) first computes 416 tall, is capped to 168, and ends up round(94.5) = 94 wide.
        /// </summary>
        internal static Size ImageBoxSize(ChatAttachment attachment, int maxWidth)
        {
            double ratio = attachment != null && attachment.Width > 0 && attachment.Height > 0
                ? (double)attachment.Width / attachment.Height : 4.0 / 3.0;
            if (ratio < 0.3) ratio = 0.3;   // ок. 1:3: длиннее — обрезка, не высота
            if (ratio > 4.0) ratio = 4.0;
            maxWidth = S.Min(maxWidth, MaxImageWidth);
            // The width is raised to 48 even when maxWidth is smaller, so on very narrow rows an
            // image box can be wider than maxWidth.
            int w = S.Max(MinImageSide, maxWidth);
            int h = (int)Math.Round(w / ratio);
            if (h > MaxImageHeight)
            {
                h = MaxImageHeight;
                w = (int)Math.Round(h * ratio);
                if (w > maxWidth) w = maxWidth;
            }
            // Both sides end at 48 or more. The narrowest ratio, 0.3, gives 168 tall and
            // round(50.4) = 50 wide.
            return new Size(S.Max(MinImageSide, w), S.Max(MinImageSide, h));
        }

        /// <summary>Размер карточки файла: иконка типа слева, справа имя в одну строку
        /// и под ним размер.</summary>
        private static Size PlateSize(ChatFile file, int maxWidth)
        {
            int bodyLine = LineHeight(Sylevik.App.Ui.Brand.FontBody);
            int metaLine = LineHeight(MetaFont);
            int textHeight = bodyLine + PlateLineGap + metaLine;
            int icon = S.Max(PlateMinIcon, textHeight);
            string name = file == null ? string.Empty : file.Name ?? string.Empty;
            int textWidth = S.Max(TextWidth(name, Sylevik.App.Ui.Brand.FontBody),
                TextWidth(PlateCaption(file), MetaFont));
            int natural = PlatePad * 2 + icon + PlateIconGap + textWidth;
            int width = S.Min(maxWidth, S.Max(PlateMinWidth, natural));
            return new Size(S.Max(MinImageSide, width), PlatePad * 2 + S.Max(icon, textHeight));
        }

        /// <summary>
        /// A deleted file shows the fixed removal text. Otherwise the caption is the formatted
        /// size, and if the formatter returns an empty string, the type label from the MIME type
        /// and name is used instead.
        /// </summary>
        internal static string PlateCaption(ChatFile file)
        {
            if (file == null) return string.Empty;
            if (!file.Available) return FileGoneText;
            string size = AttachmentStrip.FormatSize(file.Bytes);
            return size.Length > 0
                ? size
                : AttachmentPolicy.TypeLabel(file.Mime, file.Name);
        }

        /// <summary>
        /// Height of one single-line sample with an ascender and a descender, used as the line
        /// height for the file-card and meta layouts.
        /// </summary>
        private static int LineHeight(System.Drawing.Font font)
        {
            return TextRenderer.MeasureText("Ag", font, new Size(int.MaxValue, int.MaxValue), NaturalFlags).Height;
        }

        /// <summary>
        /// With no rows, paints the skeleton while loading or the empty invite otherwise. With
        /// rows, paints only those that intersect the clip rectangle. Action buttons are painted
        /// right after their bubble.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Sylevik.App.Ui.Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            if (_rows.Count == 0) { if (_loading) { PaintSkeleton(g); return; } PaintEmpty(g); return; }
            // Converts the clip rectangle to content coordinates so it can be compared with the
            // stored Row.Y values.
            int top = e.ClipRectangle.Top + _scrollY;
            int bottom = e.ClipRectangle.Bottom + _scrollY;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                if (row.Y + row.Height < top || row.Y > bottom) continue;
                if (row.IsDay) PaintDay(g, row);
                else if (row.IsNote) PaintNote(g, row);
                else
                {
                    PaintMessage(g, row);
                    if (row.ActionRects != null) PaintActions(g, row, i);
                }
            }
        }

        private void PaintNote(Graphics g, Row row)
        {
            Rectangle r = row.Bubble;
            r.Offset(0, -_scrollY);
            // The half-pixel inset aligns the antialiased rounded edge with pixel boundaries.
            RectangleF fill = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f);
            Sylevik.App.Ui.Brand.FillRounded(g, fill, ImageRadius, Sylevik.App.Ui.Brand.Neutral);
            Rectangle trect = row.TextRect;
            trect.Offset(0, -_scrollY);
            TextRenderer.DrawText(g, row.Text, MetaFont, trect,
                Sylevik.App.Ui.Brand.TextMuted, NaturalFlags | TextFormatFlags.WordBreak);
        }

        /// <summary>
        /// Fill and ink depend on the state captured in SetItems. Hover tinting applies only in the
        /// default branch, which covers Ready, so non-ready buttons look the same under the cursor.
        /// </summary>
        private void PaintActions(Graphics g, Row row, int rowIndex)
        {
            for (int n = 0; n < row.ActionRects.Length; n++)
            {
                Rectangle r = row.ActionRects[n];
                r.Offset(0, -_scrollY);
                ChatActionState state = row.ActionStates[n];
                bool hover = rowIndex == _hoverActionRow && n == _hoverActionIndex;
                Color fill, ink;
                switch (state)
                {
                    case ChatActionState.Done:
                        fill = Sylevik.App.Ui.Brand.SuccessSoft;
                        ink = Sylevik.App.Ui.Brand.Success;
                        break;
                    case ChatActionState.Failed:
                        fill = Sylevik.App.Ui.Brand.DangerSoft;
                        ink = Sylevik.App.Ui.Brand.Danger;
                        break;
                    case ChatActionState.Unavailable:
                        fill = Sylevik.App.Ui.Brand.Neutral;
                        ink = Sylevik.App.Ui.Brand.TextMuted;
                        break;
                    case ChatActionState.Busy:
                        fill = Sylevik.App.Ui.Brand.AccentSoft;
                        ink = Sylevik.App.Ui.Brand.Accent;
                        break;
                    case ChatActionState.Disabled:
                        fill = Sylevik.App.Ui.Brand.Neutral;
                        ink = Sylevik.App.Ui.Brand.TextFaint;
                        break;
                    default:
                        fill = hover ? Sylevik.App.Ui.Brand.Mix(Sylevik.App.Ui.Brand.PrimaryContainer,
                            Sylevik.App.Ui.Brand.Accent, 0.08) : Sylevik.App.Ui.Brand.PrimaryContainer;
                        ink = Sylevik.App.Ui.Brand.OnPrimaryContainer;
                        break;
                }
                RectangleF fr = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f);
                Sylevik.App.Ui.Brand.FillRounded(g, fr, fr.Height / 2f, fill);
                // Галочка и крест рисуются линиями, а не шрифтом.
                Rectangle tr = r;
                // The badge is a 14-pixel square starting 10 pixels inside the button (ActionPadX
                // minus 2). Done gets a check, while Unavailable and Failed get a cross. The label
                // area then starts 16 pixels in, so the centered text clears the badge.
                if (state == ChatActionState.Done || state == ChatActionState.Unavailable || state == ChatActionState.Failed)
                {
                    Rectangle mark = new Rectangle(r.X + ActionPadX - 2,
                        r.Y + (r.Height - 14) / 2, 14, 14);
                    using (Pen pen = new Pen(ink, 1.6f))
                    {
                        pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                        if (state == ChatActionState.Done)
                        {
                            g.DrawLines(pen, new PointF[]
                            {
                                new PointF(mark.X + 2.5f, mark.Y + 7.5f),
                                new PointF(mark.X + 5.5f, mark.Y + 10.5f),
                                new PointF(mark.X + 11.5f, mark.Y + 3.5f)
                            });
                        }
                        else
                        {
                            g.DrawLine(pen, mark.X + 3.5f, mark.Y + 3.5f, mark.Right - 3.5f, mark.Bottom - 3.5f);
                            g.DrawLine(pen, mark.Right - 3.5f, mark.Y + 3.5f, mark.X + 3.5f, mark.Bottom - 3.5f);
                        }
                    }
                    tr = new Rectangle(r.X + ActionBadgeSpace, r.Y, r.Width - ActionBadgeSpace, r.Height);
                }
                TextRenderer.DrawText(g, ActionLabel(row.Actions[n], state), ActionFont, tr,
                    ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Centers the pill over the width left after the scrollbar strip. Its top comes straight
        /// from row.Y plus the top gap, so no rectangle is stored for it.
        /// </summary>
        private void PaintDay(Graphics g, Row row)
        {
            string label = DayLabel(row.DayValue);
            Size pill = Sylevik.App.Ui.Brand.PillSize(label, Sylevik.App.Ui.Brand.FontPill,
                DayPillHeight, 12, false);
            int width = (Width - ReservedRight() - pill.Width) / 2;
            Rectangle r = new Rectangle(width, row.Y + DayGapTop - _scrollY, pill.Width, DayPillHeight);
            Sylevik.App.Ui.Brand.DrawPill(g, r, label, Sylevik.App.Ui.Brand.FontPill,
                Sylevik.App.Ui.Brand.NavSelected, Sylevik.App.Ui.Brand.TextMuted, false);
        }

        internal int ReservedRight()
        {
            // Правая граница контента: колонка только под скроллбар. Пустых
            // боков нет — левый край контента колонки прижат к краю окна.
            return _bar.Width;
        }

        /// <summary>
        /// Picks colors for failed, outgoing or incoming bubbles. It then draws the bubble shape,
        /// the avatar, the images, the file cards, the text and finally either the time or the
        /// failed label with its retry button.
        /// </summary>
        private void PaintMessage(Graphics g, Row row)
        {
            Rectangle r = row.Bubble;
            r.Offset(0, -_scrollY);
            Color fill;
            Color border;
            Color ink;
            Color meta;
            if (row.Failed)
            {
                fill = Sylevik.App.Ui.Brand.DangerSoft;
                border = Color.Empty;
                ink = Sylevik.App.Ui.Brand.Text;
                meta = Sylevik.App.Ui.Brand.Danger;
            }
            else if (row.Mine)
            {
                fill = Sylevik.App.Ui.Brand.Accent;
                border = Color.Empty;
                ink = Color.White;
                meta = Color.FromArgb(200, 255, 255, 255);
            }
            else
            {
                fill = Sylevik.App.Ui.Brand.Surface;
                border = Color.Empty;
                ink = Sylevik.App.Ui.Brand.Text;
                meta = Sylevik.App.Ui.Brand.TextSubtle;
            }
            // r0 is top-left, r1 top-right, r2 bottom-left and r3 bottom-right; they are passed to
            // BubblePath as (tl, tr, br, bl). Outgoing bubbles keep 16-pixel left corners, and
            // their right corners shrink to 6 except at the top of a group's first bubble and the
            // bottom of its last. Incoming bubbles mirror this.
            int r0 = row.Mine || row.First ? RadiusOuter : RadiusInner;
            int r1 = !row.Mine || row.First ? RadiusOuter : RadiusInner;
            int r2 = row.Mine || row.Last ? RadiusOuter : RadiusInner;
            int r3 = !row.Mine || row.Last ? RadiusOuter : RadiusInner;
            using (System.Drawing.Drawing2D.GraphicsPath path = BubblePath(
                new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), r0, r1, r3, r2))
            {
                using (SolidBrush brush = new SolidBrush(fill))
                    g.FillPath(brush, path);
                if (border != Color.Empty)
                    using (Pen pen = new Pen(border, 1f))
                        g.DrawPath(pen, path);
            }
            // The avatar appears once per incoming group, at the left edge and level with the
            // first bubble's top.
            if (!row.Mine && row.First)
            {
                Rectangle avatar = new Rectangle(0, r.Y, AvatarSize, AvatarSize);
                PaintAvatar(g, avatar);
            }
            if (row.AttachmentRects != null)
            {
                for (int ai = 0; ai < row.AttachmentRects.Length; ai++)
                {
                    Rectangle box = row.AttachmentRects[ai];
                    box.Offset(0, -_scrollY);
                    PaintAttachment(g, row.Attachments[ai], box);
                }
            }
            if (row.FileRects != null)
            {
                for (int fi = 0; fi < row.FileRects.Length; fi++)
                {
                    Rectangle box = row.FileRects[fi];
                    box.Offset(0, -_scrollY);
                    PaintFile(g, row.Files[fi], box, row.Mine);
                }
            }
            Rectangle textRect = row.TextRect;
            textRect.Offset(0, -_scrollY);
            if (row.Text.Length > 0)
            {
                TextRenderer.DrawText(g, row.Text, Sylevik.App.Ui.Brand.FontBody,
                    textRect, ink, NaturalFlags | TextFormatFlags.WordBreak);
            }
            // A zero-height meta rectangle means neither a time nor a failed label belongs to this
            // bubble.
            if (row.MetaRect.Height <= 0) return;
            Rectangle metaRect = row.MetaRect;
            metaRect.Offset(0, -_scrollY);
            if (row.Failed)
            {
                TextRenderer.DrawText(g, "Не отправлено", MetaFont, metaRect, meta,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                Rectangle b = row.Retry;
                b.Offset(0, -_scrollY);
                RectangleF brFill = new RectangleF(b.X + 0.5f, b.Y + 0.5f, b.Width - 1f, b.Height - 1f);
                Sylevik.App.Ui.Brand.FillRounded(g, brFill, brFill.Height / 2f,
                    Sylevik.App.Ui.Brand.Mix(Sylevik.App.Ui.Brand.DangerSoft, Sylevik.App.Ui.Brand.Danger, 0.12));
                TextRenderer.DrawText(g, "Повторить", Sylevik.App.Ui.Brand.FontPill, b,
                    Sylevik.App.Ui.Brand.Danger, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                TextRenderer.DrawText(g, row.Time, MetaFont, metaRect, meta,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Asks the provider for the image on every paint, stretches it into the box and clips it
        /// to a rounded path. The GraphicsState save and restore undo both the clip and the
        /// interpolation change. The returned image is not disposed here.
        /// </summary>
        private void PaintAttachment(Graphics g, ChatAttachment attachment, Rectangle box)
        {
            RectangleF field = new RectangleF(box.X, box.Y, box.Width, box.Height);
            Func<string, Image> provider = ImageProvider;
            Image photo = provider != null && attachment != null ? provider(attachment.Id) : null;
            using (System.Drawing.Drawing2D.GraphicsPath path = BubblePath(
                field, ImageRadius, ImageRadius, ImageRadius, ImageRadius))
            {
                if (photo != null)
                {
                    System.Drawing.Drawing2D.GraphicsState state = g.Save();
                    g.SetClip(path);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(photo, box);
                    g.Restore(state);
                    using (Pen pen = new Pen(Sylevik.App.Ui.Brand.Alpha(Sylevik.App.Ui.Brand.BorderStrong, 110), 1f))
                        g.DrawPath(pen, path);
                }
                else
                {
                    using (SolidBrush brush = new SolidBrush(Sylevik.App.Ui.Brand.Track))
                        g.FillPath(brush, path);
                    PaintPhotoGlyph(g, box);
                    // Внешней обводки у заглушки нет: это фон пузыря, а не файл.
                }
            }
        }

        /// <summary>Карточка файла: фон, цветной квадрат с типом файла, имя и подпись
        /// с размером. Удалённый файл рисуется приглушённо.</summary>
        private static void PaintFile(Graphics g, ChatFile file, Rectangle box, bool mine)
        {
            // A null file draws nothing, not even the card background.
            if (file == null) return;
            bool available = file.Available;
            Color plateColor = !available ? Sylevik.App.Ui.Brand.Track
                : (mine ? Sylevik.App.Ui.Brand.Surface : Sylevik.App.Ui.Brand.Neutral);
            RectangleF fill = new RectangleF(box.X + 0.5f, box.Y + 0.5f, box.Width - 1f, box.Height - 1f);
            Sylevik.App.Ui.Brand.FillRounded(g, fill, PlateRadius, plateColor);

            int bodyLine = LineHeight(Sylevik.App.Ui.Brand.FontBody);
            int metaLine = LineHeight(MetaFont);
            int textHeight = bodyLine + PlateLineGap + metaLine;
            int icon = S.Max(PlateMinIcon, textHeight);
            Rectangle iconRect = new Rectangle(box.X + PlatePad, box.Y + (box.Height - icon) / 2, icon, icon);
            // The type label sets both the text in the icon square and, through TypeColor, the
            // square's color. Deleted files get a faint square regardless of type.
            string caption = AttachmentPolicy.TypeLabel(file.Mime, file.Name);
            Color iconColor = available ? TypeColor(caption) : Sylevik.App.Ui.Brand.TextFaint;
            Sylevik.App.Ui.Brand.FillRounded(g, new RectangleF(
                iconRect.X, iconRect.Y, iconRect.Width, iconRect.Height), 8f, iconColor);
            // Тип — белой подписью по центру квадрата, в одну строку.
            TextRenderer.DrawText(g, caption, Sylevik.App.Ui.Brand.FontCaption, iconRect,
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            int textLeft = iconRect.Right + PlateIconGap;
            // The name and caption share the space right of the icon, at least 1 pixel wide, and
            // long values end in an ellipsis instead of wrapping.
            int textWidth = S.Max(1, box.Right - PlatePad - textLeft);
            // The two-line text block is centered vertically in the card, just as the icon is.
            int textTop = box.Y + (box.Height - textHeight) / 2;
            TextRenderer.DrawText(g, file.Name ?? string.Empty, Sylevik.App.Ui.Brand.FontBody,
                new Rectangle(textLeft, textTop, textWidth, bodyLine),
                available ? Sylevik.App.Ui.Brand.Text : Sylevik.App.Ui.Brand.TextMuted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, PlateCaption(file), MetaFont,
                new Rectangle(textLeft, textTop + bodyLine + PlateLineGap, textWidth, metaLine),
                available ? Sylevik.App.Ui.Brand.TextSubtle : Sylevik.App.Ui.Brand.TextMuted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Exact, case-sensitive match on the type label. Any label other than these four gets the
        /// muted color.
        /// </summary>
        private static Color TypeColor(string label)
        {
            switch (label)
            {
                case "PDF":
                    return Sylevik.App.Ui.Brand.Danger;
                case "DOCX":
                    return Sylevik.App.Ui.Brand.Accent;
                case "XLSX":
                    return Sylevik.App.Ui.Brand.Success;
                case "MP4":
                    return Sylevik.App.Ui.Brand.Warn;
                default:
                    return Sylevik.App.Ui.Brand.TextMuted;
            }
        }

        /// <summary>
        /// Draws a 30 × 24 outlined frame centered in the box, with a small circle and a zigzag
        /// polyline inside it. Used whenever no image is available for an attachment.
        /// </summary>
        private static void PaintPhotoGlyph(Graphics g, Rectangle box)
        {
            float cx = box.X + box.Width / 2f;
            float cy = box.Y + box.Height / 2f;
            float x = cx - 15f;
            float y = cy - 12f;
            using (Pen pen = new Pen(Sylevik.App.Ui.Brand.TextFaint, 1.5f))
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                g.DrawRectangle(pen, x, y, 30f, 24f);
                g.DrawEllipse(pen, x + 5f, y + 4f, 5f, 5f);
                g.DrawLines(pen, new PointF[]
                {
                    new PointF(x + 3f, y + 24f - 4f), new PointF(x + 11f, y + 10f),
                    new PointF(x + 17f, y + 24f - 7f), new PointF(x + 22f, y + 13f),
                    new PointF(x + 30f - 3f, y + 24f - 4f)
                });
            }
        }

        /// <summary>
        /// Draws a headset glyph in a brand-toned circle, with the glyph filling 55 percent of the
        /// circle.
        /// </summary>
        private static void PaintAvatar(Graphics g, Rectangle r)
        {
            Sylevik.App.Ui.GlyphCircle.Draw(g, new RectangleF(r.X, r.Y, r.Width, r.Height),
                Sylevik.App.Ui.LineIcons.Glyph.Headset, Sylevik.App.Ui.GlyphTone.Brand, 0.55f);
        }

        /// <summary>
        /// Fixed placeholder shapes: an avatar circle and three bars on the left, and one bar
        /// against the right edge. Widths shrink with the control, and Bar skips any that drop to
        /// zero or below.
        /// </summary>
        private void PaintSkeleton(Graphics g)
        {
            Color color = Sylevik.App.Ui.Brand.Track;
            using (SolidBrush b = new SolidBrush(color)) g.FillEllipse(b, 0, 18, AvatarSize, AvatarSize);
            int x = ColumnPad + AvatarSize + AvatarGutter;
            Bar(g, color, x, 18, 130, 12);
            Bar(g, color, x, 38, S.Min(280, Width - x - 40), 52);
            Bar(g, color, x, 94, S.Min(200, Width - x - 40), 36);
            int rightWidth = S.Min(220, Width - SidePad * 2);
            Bar(g, color, Width - ReservedRight() - rightWidth, 148, rightWidth, 42);
        }

        private static void Bar(Graphics g, Color color, int x, int y, int w, int h)
        {
            if (w <= 0) return;
            // Bars at least 24 pixels tall get a 16-pixel radius, and thinner ones get 6.
            Sylevik.App.Ui.Brand.FillRounded(g, new RectangleF(x, y, w, h), h >= DayPillHeight ? 16 : 6, color);
        }

        /// <summary>
        /// Raised with the topic's text when a topic card is clicked, or when PickTopic is called
        /// directly.
        /// </summary>
        public event System.Action<string> TopicPicked;

        /// <summary>Дополнительная строка под приглашением пустой ленты.</summary>
        public string EmptyNote
        {
            get { return _emptyNote; }
            set
            {
                _emptyNote = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Returns the rectangles from the most recent empty-state paint, in client coordinates, in
        /// the same order as Topics.
        /// </summary>
        internal Rectangle[] TopicRects
        {
            get { return _topicRects; }
        }

        /// <summary>
        /// Out-of-range indices and a missing handler are ignored.
        /// </summary>
        internal void PickTopic(int index)
        {
            System.Action<string> handler = TopicPicked;
            if (index >= 0 && index < Topics.Length && handler != null) handler(Topics[index]);
        }

        /// <summary>
        /// Computes the invite layout without touching the control, so it can be called with any
        /// size. The column is the smaller of scale(340) and the width left after the reserved
        /// strip and two scale(6) margins, but at least 1. The circle starts scale(60) above the
        /// middle, the title scale(16) below the circle, and the body text scale(4) below the
        /// title.
        /// </summary>
        internal static EmptyInviteLayout LayoutEmpty(int width, int height, int reservedRight, float factor,
            int titleHeight, Func<int, int> subHeightFor)
        {
            Func<int, int> scale = value => Sylevik.App.Ui.Dpi.Scale(value, factor);
            int column = S.Max(1, S.Min(scale(340), width - reservedRight - 2 * scale(6)));
            EmptyInviteLayout layout = new EmptyInviteLayout
            {
                Factor = factor,
                CenterX = (width - reservedRight) / 2,
                Top = height / 2 - scale(60),
                Circle = scale(52)
            };
            int titleTop = layout.Top + layout.Circle + scale(16);
            layout.Title = new Rectangle(layout.CenterX - column / 2, titleTop, column, titleHeight);
            int subTop = layout.Title.Bottom + scale(4);
            layout.Sub = new Rectangle(layout.CenterX - column / 2, subTop, column, S.Max(0, subHeightFor(column)));
            return layout;
        }

        /// <summary>
        /// Measures the title, body and optional note, then uses LayoutEmpty for the column. It
        /// shifts the whole block so it is vertically centered with the topic grid included, but
        /// never starts higher than 16 × k. The topic rectangles are recorded as they are painted.
        /// </summary>
        private void PaintEmpty(Graphics g)
        {
            const TextFormatFlags centerLine = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            const TextFormatFlags centerWrap = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            int titleHeight = TextRenderer.MeasureText(g, EmptyTitle, Sylevik.App.Ui.Brand.FontHeadlineSmall,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
            EmptyInviteLayout layout = LayoutEmpty(Width, Height, ReservedRight(), Sylevik.App.Ui.Dpi.Factor(this),
                titleHeight, w => TextRenderer.MeasureText(g, EmptyText, Sylevik.App.Ui.Brand.FontBody,
                    new Size(w, int.MaxValue), WrapFlags).Height);
            float k = layout.Factor;
            int noteHeight = string.IsNullOrEmpty(_emptyNote) ? 0
                : TextRenderer.MeasureText(g, _emptyNote, Sylevik.App.Ui.Brand.FontBodySmall,
                    new Size(layout.Sub.Width, int.MaxValue), WrapFlags).Height;
            int noteGap = noteHeight > 0 ? (int)(8f * k) : 0;
            int topicWidth = (int)(TopicWidth * k);
            int topicHeight = (int)(TopicHeight * k);
            int topicGap = (int)(TopicGap * k);
            int room = S.Max(topicWidth, Width - ReservedRight() - 2 * (int)(SidePad * k));
            // For example, with k = 1 and a 10-pixel strip: at Width 600, room is 578 and (578 +
            // 12) / 164 = 3 per line, so the cards take 24 + 84 = 108 pixels. At Width 400, room
            // is 378 and 2 cards fit per line, making 2 lines and 24 + 168 + 12 = 204 pixels.
            int perLine = S.Max(1, S.Min(Topics.Length, (room + topicGap) / (topicWidth + topicGap)));
            int lines = (Topics.Length + perLine - 1) / perLine;
            int topicsHeight = (int)(24f * k) + lines * topicHeight + (lines - 1) * topicGap;
            int total = layout.Sub.Bottom - layout.Top + noteGap + noteHeight + topicsHeight;
            // The shift moves layout.Top to the centered position, unless that is above 16 × k.
            // The title and body rectangles move by the same amount.
            int shift = S.Max((int)(16f * k), (Height - total) / 2) - layout.Top;
            layout.Top += shift;
            layout.Title.Offset(0, shift);
            layout.Sub.Offset(0, shift);

            Sylevik.App.Ui.GlyphCircle.Draw(g,
                new RectangleF(layout.CenterX - layout.Circle / 2f, layout.Top, layout.Circle, layout.Circle),
                Sylevik.App.Ui.LineIcons.Glyph.Headset, Sylevik.App.Ui.GlyphTone.Brand);
            TextRenderer.DrawText(g, EmptyTitle, Sylevik.App.Ui.Brand.FontHeadlineSmall, layout.Title,
                Sylevik.App.Ui.Brand.Text, centerLine);
            TextRenderer.DrawText(g, EmptyText, Sylevik.App.Ui.Brand.FontBody, layout.Sub,
                Sylevik.App.Ui.Brand.TextMuted, centerWrap);
            int y = layout.Sub.Bottom;
            if (noteHeight > 0)
            {
                y += noteGap;
                TextRenderer.DrawText(g, _emptyNote, Sylevik.App.Ui.Brand.FontBodySmall,
                    new Rectangle(layout.Sub.X, y, layout.Sub.Width, noteHeight),
                    Sylevik.App.Ui.Brand.TextMuted, centerWrap);
                y += noteHeight;
            }
            y += (int)(24f * k);
            // Rebuilt on every empty-state paint, so hit-testing always matches what was last
            // drawn.
            _topicRects = new Rectangle[Topics.Length];
            for (int i = 0; i < Topics.Length; i++)
            {
                int line = i / perLine;
                // A short last line is centered using its own width. With 3 topics and 2 per line,
                // the third card sits alone at CenterX.
                int inLine = S.Min(perLine, Topics.Length - line * perLine);
                int lineWidth = inLine * topicWidth + (inLine - 1) * topicGap;
                int x = layout.CenterX - lineWidth / 2 + i % perLine * (topicWidth + topicGap);
                _topicRects[i] = new Rectangle(x, y + line * (topicHeight + topicGap), topicWidth, topicHeight);
                PaintTopic(g, i, _topicRects[i], k);
            }
        }

        /// <summary>
        /// A hovered card uses the inset background. The text is drawn with the card color as
        /// background, and TopicIcons[index] must exist for every topic index.
        /// </summary>
        private void PaintTopic(Graphics g, int index, Rectangle r, float k)
        {
            Color back = index == _hoverTopic ? Sylevik.App.Ui.Brand.Inset : Sylevik.App.Ui.Brand.Surface;
            Sylevik.App.Ui.Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height), 14f * k, back);
            int pad = (int)(16f * k);
            int circle = (int)(28f * k);
            using (SolidBrush brush = new SolidBrush(Sylevik.App.Ui.Brand.AccentSoft))
                g.FillEllipse(brush, r.X + pad, r.Y + pad, circle, circle);
            float glyph = circle * 0.55f;
            Sylevik.App.Ui.LineIcons.DrawSvg(g, TopicIcons[index],
                new RectangleF(r.X + pad + (circle - glyph) / 2f, r.Y + pad + (circle - glyph) / 2f, glyph, glyph),
                Sylevik.App.Ui.Brand.Accent);
            int textTop = r.Y + pad + circle + (int)(12f * k);
            TextRenderer.DrawText(g, Topics[index], Sylevik.App.Ui.Brand.FontBodySemibold,
                new Rectangle(r.X + pad, textTop, r.Width - pad * 2, r.Bottom - textTop),
                Sylevik.App.Ui.Brand.Text, back,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Topics can be hit only in the empty, non-loading state, matching when they are painted.
        /// </summary>
        private int HitTopic(Point p)
        {
            if (_rows.Count > 0 || _loading) return -1;
            for (int i = 0; i < _topicRects.Length; i++)
            {
                if (_topicRects[i].Contains(p)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Updates action and topic hover and repaints only when either changes. A hand cursor
        /// shows over retry, an image, an available file, a topic card, or an action button that is
        /// Ready.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int rowIndex, actionIndex;
            ChatAction action = HitAction(e.Location, out rowIndex, out actionIndex);
            if (rowIndex != _hoverActionRow || actionIndex != _hoverActionIndex)
            {
                _hoverActionRow = rowIndex;
                _hoverActionIndex = actionIndex;
                Invalidate();
            }
            int topic = HitTopic(e.Location);
            if (topic != _hoverTopic)
            {
                _hoverTopic = topic;
                Invalidate();
            }
            bool clickable = HitRetry(e.Location) || HitAttachment(e.Location) != null
                || HitFile(e.Location) != null || topic >= 0
                || (action != null && _rows[rowIndex].ActionStates[actionIndex] == ChatActionState.Ready);
            Cursor = clickable ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
            // Clears all hover state so no button or card stays highlighted after the cursor
            // leaves.
            if (_hoverActionRow >= 0 || _hoverTopic >= 0)
            {
                _hoverActionRow = -1;
                _hoverActionIndex = -1;
                _hoverTopic = -1;
                Invalidate();
            }
        }

        /// <summary>
        /// Only left-button releases count. Targets are checked in this order: retry, topic,
        /// action, attachment, file. A click on a non-ready action button is consumed without
        /// raising any event.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            if (HitRetry(e.Location))
            {
                EventHandler retry = RetryRequested;
                if (retry != null) retry(this, EventArgs.Empty);
                return;
            }
            int topic = HitTopic(e.Location);
            if (topic >= 0)
            {
                PickTopic(topic);
                return;
            }
            int rowIndex, actionIndex;
            ChatAction action = HitAction(e.Location, out rowIndex, out actionIndex);
            if (action != null)
            {
                if (_rows[rowIndex].ActionStates[actionIndex] == ChatActionState.Ready)
                {
                    Action<ChatAction> clicked = ActionClicked;
                    if (clicked != null) clicked(action);
                }
                return;
            }
            string attachmentId = HitAttachment(e.Location);
            if (attachmentId != null)
            {
                System.Action<string> attachmentClicked = AttachmentClicked;
                if (attachmentClicked != null) attachmentClicked(attachmentId);
                return;
            }
            ChatFile file = HitFile(e.Location);
            if (file != null)
            {
                Action<ChatFile> fileClicked = FileClicked;
                if (fileClicked != null) fileClicked(file);
            }
        }

        /// <summary>
        /// Searches rows from the bottom. A hit on a deleted file returns null, so it gets no hand
        /// cursor and no FileClicked event.
        /// </summary>
        private ChatFile HitFile(Point p)
        {
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                Row row = _rows[i];
                if (row.FileRects == null) continue;
                for (int fi = 0; fi < row.FileRects.Length; fi++)
                {
                    Rectangle box = row.FileRects[fi];
                    box.Offset(0, -_scrollY);
                    if (box.Contains(p)) return row.Files[fi].Available ? row.Files[fi] : null;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks only at the last failed row from the bottom and returns its hit result directly.
        /// SetItems adds at most one failed row, always at the end.
        /// </summary>
        private bool HitRetry(Point p)
        {
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                Row row = _rows[i];
                if (row.Failed)
                {
                    Rectangle box = row.Retry;
                    box.Offset(0, -_scrollY);
                    return box.Contains(p);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the action under the point and its row and button indices. Both indices are -1
        /// when nothing is hit, and callers use them to read ActionStates.
        /// </summary>
        private ChatAction HitAction(Point p, out int rowIndex, out int actionIndex)
        {
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                Row row = _rows[i];
                if (row.ActionRects == null) continue;
                for (int n = 0; n < row.ActionRects.Length; n++)
                {
                    Rectangle box = row.ActionRects[n];
                    box.Offset(0, -_scrollY);
                    if (box.Contains(p))
                    {
                        rowIndex = i;
                        actionIndex = n;
                        return row.Actions[n];
                    }
                }
            }
            rowIndex = -1;
            actionIndex = -1;
            return null;
        }

        /// <summary>
        /// Returns the Id of the image under the point, searching rows from the bottom.
        /// </summary>
        private string HitAttachment(Point p)
        {
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                Row row = _rows[i];
                if (row.AttachmentRects == null) continue;
                for (int ai = 0; ai < row.AttachmentRects.Length; ai++)
                {
                    Rectangle box = row.AttachmentRects[ai];
                    box.Offset(0, -_scrollY);
                    if (box.Contains(p)) return row.Attachments[ai].Id;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps local notes out of bubble groups on both sides.
        /// </summary>
        private static bool SameGroupRow(ChatMessage a, ChatMessage b)
        {
            return !a.LocalNote && !b.LocalNote && SameGroup(a, b);
        }

        /// <summary>Одна сторона, один день и не больше десяти минут между сообщениями.</summary>
        private static bool SameGroup(ChatMessage a, ChatMessage b)
        {
            if (a.FromUser != b.FromUser) return false;
            DateTime first = ToLocal(a.TsUtc);
            DateTime second = ToLocal(b.TsUtc);
            if (first.Date != second.Date) return false;
            return (second - first).Duration() <= TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// A missing timestamp becomes the current local time, which puts it under today's
        /// separator.
        /// </summary>
        private static DateTime ToLocal(DateTime tsUtc)
        {
            return HasTimestamp(tsUtc) ? tsUtc.ToLocalTime() : DateTime.Now;
        }

        /// <summary>
        /// Any year of 2000 or earlier, including default(DateTime), counts as no timestamp.
        /// </summary>
        private static bool HasTimestamp(DateTime tsUtc)
        {
            return tsUtc.Year > 2000;
        }

        /// <summary>
        /// Today and yesterday get words. Other years get the full dd.MM.yyyy date, and earlier
        /// days of the current year get the day number plus the genitive month name.
        /// </summary>
        private static string DayLabel(DateTime day)
        {
            DateTime today = DateTime.Today;
            int daysAgo = (int)(today - day.Date).TotalDays;
            if (daysAgo == 0) return "Сегодня";
            if (daysAgo == 1) return "Вчера";
            if (day.Year != today.Year) return day.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            return day.Day.ToString(CultureInfo.InvariantCulture) + " " + MonthsGenitive[day.Month - 1];
        }

        /// <summary>
        /// Single-line width without padding, matching how labels and meta text are drawn.
        /// </summary>
        private static int TextWidth(string text, System.Drawing.Font font)
        {
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        /// <summary>
        /// Each radius is capped at half the shorter side, so arcs never overlap: a 30-pixel-tall
        /// bubble turns a 16 radius into 15. The arcs are added clockwise from the top-left and
        /// closed into one figure. The caller disposes the path.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath BubblePath(RectangleF r, float tl, float tr, float br, float bl)
        {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            float limit = S.Min(r.Width, r.Height) / 2f;
            tl = S.Min(tl, limit);
            tr = S.Min(tr, limit);
            br = S.Min(br, limit);
            bl = S.Min(bl, limit);
            path.AddArc(r.X, r.Y, tl * 2f, tl * 2f, 180f, 90f);
            path.AddArc(r.Right - tr * 2f, r.Y, tr * 2f, tr * 2f, 270f, 90f);
            path.AddArc(r.Right - br * 2f, r.Bottom - br * 2f, br * 2f, br * 2f, 0f, 90f);
            path.AddArc(r.X, r.Bottom - bl * 2f, bl * 2f, bl * 2f, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Indexed by Month minus 1 in DayLabel.
        /// </summary>
        private static readonly string[] MonthsGenitive = new string[]
        {
            "января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря"
        };

        /// <summary>
        /// Shared fonts for action buttons and for time, caption and note text. They are used both
        /// in measuring and in drawing, so both stay in sync.
        /// </summary>
        internal static readonly System.Drawing.Font ActionFont = Sylevik.App.Ui.Brand.FontPill;
        internal static readonly System.Drawing.Font MetaFont = Sylevik.App.Ui.Brand.FontBodySmall;

        /// <summary>Темы-подсказки на пустой ленте.</summary>
        internal static readonly string[] Topics = new string[]
        {
            "Не подключается",
            "Вопрос по оплате",
            "Не пришёл доступ"
        };

        /// <summary>
        /// One list of SVG path strings per topic, in the same order as Topics, drawn by
        /// LineIcons.DrawSvg inside the topic's accent circle.
        /// </summary>
        private static readonly string[][] TopicIcons = new string[][]
        {
            new string[]{"M12 20h.01","M8.5 16.429a5 5 0 0 1 7 0","M5 12.859a10 10 0 0 1 5.17-2.69","M19 12.859a10 10 0 0 0-2.007-1.523","M2 8.82a15 15 0 0 1 4.177-2.643","M22 8.82a15 15 0 0 0-11.288-3.764","m2 2 20 20"},
            new string[]{"M4 5h16a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V7a2 2 0 0 1 2-2z","M2 10h20"},
            new string[]{"M2.586 17.414A2 2 0 0 0 2 18.828V21a1 1 0 0 0 1 1h3a1 1 0 0 0 1-1v-1a1 1 0 0 1 1-1h1a1 1 0 0 0 1-1v-1a1 1 0 0 1 1-1h.172a2 2 0 0 0 1.414-.586l.814-.814a6.5 6.5 0 1 0-4-4z","M16.5 7.5h.01"}
        };

        /// <summary>
        /// One class for all three row kinds. IsDay and IsNote mark separators and notes, and every
        /// other row is a message bubble. The geometry fields are filled in by Measure in content
        /// coordinates.
        /// </summary>
        private sealed class Row
        {
            public bool IsDay;
            public DateTime DayValue;
            public bool IsNote;
            public bool Mine;
            public bool Failed;
            public bool First;
            public bool Last;
            public string Text;
            public string Time;
            public ChatAttachment[] Attachments;
            /// <summary>Кнопки действия под сообщением; состояния в ActionStates —
            /// в том же порядке.</summary>
            public ChatAction[] Actions;
            public ChatActionState[] ActionStates;
            /// <summary>
            /// Top of the row and its full height, including the gap above the bubble and any
            /// action buttons. OnPaint uses these two for clip culling.
            /// </summary>
            public int Y;
            public int Height;
            public int NameHeight;
            public Rectangle Bubble;
            public Rectangle TextRect;
            public Rectangle MetaRect;
            public Rectangle Retry;
            public Rectangle[] AttachmentRects;
            public Rectangle[] ActionRects;
            public ChatFile[] Files;
            public Rectangle[] FileRects;

            /// <summary>
            /// Text and Time are set to empty strings so every row has non-null strings.
            /// </summary>
            public static Row Day(DateTime day)
            {
                return new Row { IsDay = true, DayValue = day, Text = string.Empty, Time = string.Empty };
            }

            public static Row Note(string text)
            {
                // Notes are marked First and Last so no grouping state leaks into them.
                return new Row { IsNote = true, Text = text ?? string.Empty, Time = string.Empty,
                    First = true, Last = true };
            }
        }

        /// <summary>
        /// Result of LayoutEmpty. PaintEmpty moves Top, Title and Sub afterwards to center the
        /// whole block, topics included.
        /// </summary>
        internal struct EmptyInviteLayout
        {
            public float Factor;
            public int CenterX;
            public int Top;
            public int Circle;
            public Rectangle Title;
            public Rectangle Sub;
        }
    }
}
