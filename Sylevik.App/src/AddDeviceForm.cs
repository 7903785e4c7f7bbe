/*
 * Shows a borderless dialog with a heading and five platform tiles, and raises DeviceChosen with
 * the tile's choice when a tile is clicked. The constructor asks SectionFit once for a normal or
 * wide column. Build then creates the scroll host, title bar, heading and tiles in the order given
 * by Tiles, and LayoutContent positions them. Layout uses either a grid of three tiles over two,
 * with the text stacked inside each tile, or a single column of full-width rows. The widest text
 * any tile needs decides which. Layout runs again in OnLoad, once the window handle exists and S
 * returns DPI-scaled sizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    /// <summary>
    /// Окно «Добавить устройство»: плитки платформ; нажатие сообщает выбранное устройство.
    /// </summary>
    public sealed class AddDeviceForm : Form
    {
        /// <summary>
        /// Tiles lists these in declaration order. TitleOf, HintOf and PlatformOf map each one to
        /// its text and platform, and send any value past Tv to the second-computer entries.
        /// </summary>
        public enum DeviceChoice { Iphone, Android, Mac, Tv, SecondPc }

        /// <summary>
        /// Raised by PressTile with the clicked tile's choice; with no subscriber a click does
        /// nothing.
        /// </summary>
        public event Action<DeviceChoice> DeviceChosen;

        /// <summary>
        /// A new list on each read, in the same order as the tile controls, so VisibleTiles[i]
        /// matches TileControls[i].
        /// </summary>
        internal List<DeviceChoice> VisibleTiles { get { return Tiles(); } }
        internal IList<DeviceTile> TileControls { get { return _tiles.AsReadOnly(); } }
        internal G2Heading Heading { get { return _heading; } }

        /// <summary>true — окно с широкой колонкой.</summary>
        internal bool UseWide { get; private set; }

        /// <summary>
        /// Filled once in Build. LayoutContent relies on this order to put the first three tiles in
        /// the top row.
        /// </summary>
        private readonly List<DeviceTile> _tiles = new List<DeviceTile>();

        /// <summary>
        /// Ширина окна: обычная 600, широкая 704.
        /// </summary>
        private const int WindowWidth = 600;
        private const int WideWindowWidth = 704;
        /// <summary>
        /// In design units; callers pass it through S before sizing the window.
        /// </summary>
        private int FormWidth { get { return UseWide ? WideWindowWidth : WindowWidth; } }

        /// <summary>Потолок высоты окна.</summary>
        private const int MaxWindowHeight = 672;

        private ScrollHost _scroll;
        private G2Heading _heading;

        public AddDeviceForm()
        {
            // Read before Build, because FormWidth and ColumnWidth depend on it and are used
            // throughout layout.
            UseWide = SectionFit.TakeColumn() == SectionColumn.Wide;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>Для предпросмотра.</summary>
        internal static AddDeviceForm CreateForPreview(string demo)
        {
            AddDeviceForm form = new AddDeviceForm();
            // An empty subscriber, so PressTile on the preview form invokes a handler that does
            // nothing.
            form.DeviceChosen += delegate { };
            return form;
        }

        /// <summary>Плитки по порядку: iPhone, Android, Mac, Телевизор, второй компьютер.</summary>
        internal static List<DeviceChoice> Tiles()
        {
            return new List<DeviceChoice> { DeviceChoice.Iphone, DeviceChoice.Android,
                DeviceChoice.Mac, DeviceChoice.Tv, DeviceChoice.SecondPc };
        }

        /// <summary>
        /// Три плитки в первом ряду и две во втором — при колонке не уже 504 и плитке,
        /// вмещающей текст стопкой.
        /// </summary>
        internal static bool ThreeAndTwo(int columnWidth, int needStacked)
        {
            // The 24 is two 12-unit gaps between three tiles. Example: width 568 gives (568 - 24)
            // / 3 = 181, so the three-and-two grid is used only if every tile fits stacked within
            // 181; width 672 gives 216.
            return columnWidth >= 504
                && (columnWidth - 24) / 3 >= needStacked;
        }

        /// <summary>Ширина плитки-стопки, при которой заголовок и подпись помещаются.</summary>
        internal static int NeededStackedTileWidth()
        {
            // Starts at 0 and keeps the largest width among all five tiles, so one long title or
            // hint decides the layout for every tile.
            int need = 0;
            foreach (DeviceChoice choice in Tiles())
                need = Math.Max(need, DeviceTile.NeededStackedWidth(TitleOf(choice), HintOf(choice)));
            return need;
        }

        /// <summary>Число колонок плиток для данной ширины колонки.</summary>
        internal static int Columns(int columnWidth)
        {
            return Columns(columnWidth, 0);
        }

        /// <summary>
        /// Две колонки, если колонка не уже 504 и половина её вмещает плитку шириной needTile;
        /// иначе одна.
        /// </summary>
        internal static int Columns(int columnWidth, int needTile)
        {
            // Example: width 568 with needTile 250 gives (568 - 12) / 2 = 278, which fits, so two
            // columns. Width 500 gives one column whatever needTile is. The one-argument overload
            // passes 0, so only the 504 threshold applies.
            if (columnWidth < 504) return 1;
            if ((columnWidth - TileGap) / 2 < needTile) return 1;
            return 2;
        }

        /// <summary>Ширина плитки в строку, нужная для текста.</summary>
        internal static int NeededTileWidth()
        {
            int need = 0;
            foreach (DeviceChoice choice in Tiles())
                need = Math.Max(need, DeviceTile.NeededWidth(TitleOf(choice), HintOf(choice)));
            return need;
        }

        /// <summary>Зазор между плитками.</summary>
        internal const int TileGap = 12;

        internal const string SectionTitle = "Добавить устройство";
        /// <summary>
        /// Design-unit column width for the current mode: 672 when wide, 568 otherwise.
        /// </summary>
        internal int ColumnWidth { get { return UseWide ? MaxWindowHeight : 568; } }
        internal const string Lead = "Подписка одна на все устройства — выберите, куда поставить Sylevik";
        internal const string IphoneTitle = "iPhone";
        internal const string IphoneHint = "Через личный кабинет на сайте";
        internal const string AndroidTitle = "Android";
        internal const string AndroidHint = "Sylevik с нашего сайта";
        internal const string MacTitle = "Mac";
        internal const string MacHint = "Sylevik для Mac с нашего сайта";
        internal const string TvTitle = "Телевизор";
        internal const string TvHint = "Пока в разработке";
        internal const string SecondPcTitle = "Второй компьютер";
        internal const string SecondPcHint = "Ноутбук или другой ПК";

        private void Build()
        {
            Text = "Sylevik — Добавить устройство";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            KeyPreview = true;
            // Provisional height; LayoutContent replaces it with one fitted to the content.
            ClientSize = new Size(S(FormWidth), S(360));

            // The heading and tiles go into the host's Content, so tall content scrolls inside the
            // window instead of growing it past the height cap.
            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg, CenterContent = true };
            G2.WatchStaleCenter(_scroll);
            Controls.Add(_scroll);

            TitleBar title = new TitleBar { Text = SectionTitle, ShowMinimize = false,
                TitleMode = SectionTitleMode.None };
            // The form has no system border, so this title bar's close button is the way to close
            // it with the mouse.
            title.CloseRequested += delegate { Close(); };
            Controls.Add(title);

            _heading = new G2Heading(this) { Glyph = LineIcons.Glyph.MonitorSmartphone,
                Title = SectionTitle, Lead = Lead };
            _scroll.Content.Controls.Add(_heading);

            foreach (DeviceChoice choice in Tiles())
            {
                // A per-iteration copy, so each tile's click handler reports its own choice rather
                // than the last one in the loop.
                DeviceChoice captured = choice;
                DeviceTile tile = new DeviceTile
                {
                    Name = "deviceTile" + choice, Text = TitleOf(choice), Subtitle = HintOf(choice),
                    Platform = PlatformOf(choice), Height = 76
                };
                tile.Click += delegate { PressTile(captured); };
                _scroll.Content.Controls.Add(tile);
                _tiles.Add(tile);
            }

            // First layout, in design units. The handle normally doesn't exist yet, so S returns
            // values unscaled.
            LayoutContent();
        }

        internal void PressTile(DeviceChoice choice)
        {
            // Copied to a local, so an unsubscribe between the null check and the call cannot
            // leave a null delegate to invoke.
            Action<DeviceChoice> handler = DeviceChosen;
            if (handler != null) handler(choice);
        }

        internal static string TitleOf(DeviceChoice choice)
        {
            switch (choice)
            {
                case DeviceChoice.Iphone: return IphoneTitle;
                case DeviceChoice.Android: return AndroidTitle;
                case DeviceChoice.Mac: return MacTitle;
                case DeviceChoice.Tv: return TvTitle;
                // The default covers SecondPc and any other value.
                default: return SecondPcTitle;
            }
        }

        internal static string HintOf(DeviceChoice choice)
        {
            switch (choice)
            {
                case DeviceChoice.Iphone: return IphoneHint;
                case DeviceChoice.Android: return AndroidHint;
                case DeviceChoice.Mac: return MacHint;
                case DeviceChoice.Tv: return TvHint;
                default: return SecondPcHint;
            }
        }

        internal static DevicePlatform PlatformOf(DeviceChoice choice)
        {
            switch (choice)
            {
                case DeviceChoice.Iphone:
                // iPhone and Mac share the Apple platform.
                case DeviceChoice.Mac: return DevicePlatform.Apple;
                case DeviceChoice.Android: return DevicePlatform.Android;
                case DeviceChoice.Tv: return DevicePlatform.Tv;
                default: return DevicePlatform.Windows;
            }
        }

        private int S(int value)
        {
            // Before the handle exists this returns the design value as is; after that, Dpi.Scale
            // maps it to the window's DPI.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private void LayoutContent()
        {
            // Pixel sizes go through S. ThreeAndTwo below is passed the design-unit ColumnWidth,
            // not this scaled value.
            int content = S(ColumnWidth);
            int contentLeft = S(G2.ColumnLeft(FormWidth, ColumnWidth));
            int gap = S(TileGap);
            int y = S(8);

            int headingHeight = _heading.Arrange(content);
            _heading.SetBounds(contentLeft, y, content, headingHeight);
            y += headingHeight + S(32);

            int bottom = y;
            if (ThreeAndTwo(ColumnWidth, NeededStackedTileWidth()))
            {
                // Trace at width 568 with gap 12: tileWidth is 181. Row 0 holds three tiles, 567
                // wide, offset (568 - 567) / 2 = 0. Row 1 holds two tiles, 374 wide, offset by 97
                // to centre it.
                int tileWidth = (content - gap * 2) / 3;
                int tileHeight = S(140);
                for (int index = 0; index < _tiles.Count; index++)
                {
                    // Indices 0 to 2 fill row 0 and the rest go to row 1; the column restarts at 0
                    // on row 1.
                    int row = index >= 3 ? 1 : 0;
                    int column = row == 0 ? index : index - 3;
                    int inRow = row == 0 ? Math.Min(3, _tiles.Count) : _tiles.Count - 3;
                    int rowWidth = inRow * tileWidth + (inRow - 1) * gap;
                    int rowLeft = contentLeft + (content - rowWidth) / 2;
                    int ty = y + row * (tileHeight + gap);
                    // Set on every pass, since an earlier layout may have used the other mode.
                    _tiles[index].Stacked = true;
                    _tiles[index].SetBounds(rowLeft + column * (tileWidth + gap), ty, tileWidth, tileHeight);
                    // Repaints even when the bounds are unchanged, because only the Stacked mode
                    // may have changed.
                    _tiles[index].Invalidate();
                    bottom = ty + tileHeight;
                }
            }
            else
            {
                // Single-column case: each tile spans the whole column at 76 units high, with a
                // 12-unit gap between rows.
                int tileHeight = S(76);
                for (int index = 0; index < _tiles.Count; index++)
                {
                    int ty = y + index * (tileHeight + gap);
                    _tiles[index].Stacked = false;
                    _tiles[index].SetBounds(contentLeft, ty, content, tileHeight);
                    _tiles[index].Invalidate();
                    bottom = ty + tileHeight;
                }
            }

            // Adds a trailing gap below the last tile. If there are no tiles, bottom stays at y.
            int final = bottom + S(TileGap);
            G2.SetContentHeight(_scroll, final);
            // Adds a fixed 44-unit allowance plus the 1-pixel padding at top and bottom. The
            // height is capped at 672 units, so taller content scrolls in the host instead of
            // enlarging the window.
            int wanted = S(44) + final + Padding.Vertical;
            ClientSize = new Size(S(FormWidth), Math.Min(S(MaxWindowHeight), wanted));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Lays out again now that the handle exists, so S returns DPI-scaled sizes.
            LayoutContent();
        }

        internal void LayoutForTest()
        {
            LayoutContent();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The base form skips the wheel event only when the cursor is over the scroll host and
            // the host used the delta.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) return;
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // KeyPreview lets Escape reach the form even when a tile or other child control has
            // focus.
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel frame on the 1-pixel padding ring. Skipped when the form is hosted
            // as a child control.
            if (!TopLevel) return;
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
