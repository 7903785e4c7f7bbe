/*
 * Builds a static preview window that shows the app's custom controls in fixed, forced visual
 * states, so their look can be checked without running the real screens. Build sets up a
 * borderless form with a one-pixel padded frame, adds a filling host panel and a TitleBar, and
 * then calls section builders that place controls at hard-coded design-pixel coordinates. The left
 * column holds the connect dials, the button card, the pill card, a list of preview arguments,
 * toast samples and a tooltip sample. The right column, starting at WaveLeft, holds the newer
 * components. All captions come from one Caption overload chain, and OnPaint draws the outer
 * frame.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// Снимок визуальных состояний v2: кольцо кнопки подключения —
    /// пять состояний, состояния кнопок, три пилюли, поверхности, заголовок окна, все глифы,
    /// чекбокс/переключатель, плитка с подтвержденной записью, поля, сегмент, пустое состояние,
    /// всплывашка и подсказка. Экранов сценарной машины нет — их живые способы прежние.
    /// Тестовый признак --ui-preview: окно без заголовка системы, внутри
    /// собственный TitleBar.
    /// </summary>
    internal sealed class PreviewForm : Form
    {
        /// <summary>
        /// X of the right column. BuildDials centres the dials only in the width to the left of
        /// this value. Several right-column controls use literal x values (1042, 1000, 1096,
        /// 910–1058) that assume it is 880.
        /// </summary>
        private const int WaveLeft = 880;

        /// <summary>
        /// Every control is created in design pixels, with AutoScaleDimensions set to 96.
        /// Dpi.ApplyDesignScale is called only after Build has added all of them.
        /// </summary>
        public PreviewForm(string mode)
        {
            Build();
            Dpi.ApplyDesignScale(this);
        }

        private void Build()
        {
            Text = "Sylevik — предпросмотр интерфейса";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // This is a fixed design size. The toast row at y 812 and the tip at y 866 sit well
            // inside its 1100-pixel height.
            ClientSize = new Size(1240, 1100);
            BackColor = Brand.Bg;
            // Тонкая рамка по живому цвету границ — отделяет интерфейс от бумаги под ним
            // без системного заголовка.
            Padding = new Padding(1);
            // With KeyPreview on, the form's KeyDown sees Escape even when a child control has
            // focus.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) Close();
            };

            // Every section builder adds its controls to this panel with absolute Bounds or
            // Location.
            BufferedPanel host = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(host);
            TitleBar title = new TitleBar();
            // The system caption is removed, so these TitleBar events and Escape are the only ways
            // to minimise or close the window.
            title.MinimizeRequested += (a, b) => WindowState = FormWindowState.Minimized;
            title.CloseRequested += (a, b) => Close();
            Controls.Add(title);

            // BuildDials reads ClientSize and Padding, so both must be set above before this call.
            BuildDials(host);
            BuildButtonsCard(host);
            BuildPillsCard(host);
            BuildWaveComponents(host);
            BuildFooter(host);
        }

        /// <summary>
        /// Новый вид элементов (Win10 0.5.119): кнопки, пилюли действий, кнопка «назад»,
        /// статусы‑пилюли двух размеров, глифы в кругах, значки платформ, номера шагов,
        /// чекбокс, переключатель, сегмент, плитка из двух строк, поля и пустое состояние.
        /// </summary>
        private void BuildWaveComponents(Control host)
        {
            // The heading is placed at the right column's x and y 14, the same height as the left
            // heading in BuildDials.
            host.Controls.Add(SectionTitle("Новый вид (Win10 0.5.119)", WaveLeft, 14, 340));

            // y is a running vertical cursor. Each row adds its height plus a gap, for example 44
            // + 8 = 52 after the primary button.
            int y = 44;
            FlatButton paid = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Font = Brand.FontButton,
                Text = "Оплатить 300 ₽",
                Bounds = new Rectangle(WaveLeft, y, 312, 44),
            };
            host.Controls.Add(paid);
            y += 52;
            FlatButton wide = new FlatButton
            {
                Kind = FlatButtonKind.Danger,
                Font = Brand.FontButton,
                Text = "Отвязать все",
                Bounds = new Rectangle(WaveLeft, y, 150, 32),
            };
            host.Controls.Add(wide);
            // 1042 is WaveLeft + 162, which leaves 12 pixels after the 150-pixel danger button on
            // the same row.
            FlatButton outline = new FlatButton
            {
                Kind = FlatButtonKind.Outline,
                Text = "Подробнее",
                Bounds = new Rectangle(1042, y, 150, 32),
            };
            host.Controls.Add(outline);
            y += 40;
            int cx = WaveLeft;
            // Each entry is "text|flag". A flag of "1" selects the Warn tone, and any other value
            // selects Brand. Widths come from CapsuleWidth, and cx moves to the previous capsule's
            // right edge plus 8.
            foreach (string pill in new[] { "Докупить|0", "Управлять|0", "Отвязать лишние|1" })
            {
                string[] parts = pill.Split('|');
                FlatButton p = new FlatButton
                {
                    Kind = FlatButtonKind.Capsule,
                    Text = parts[0],
                    Tone = parts[1] == "1" ? CapsuleTone.Warn : CapsuleTone.Brand,
                };
                p.Bounds = new Rectangle(cx, y, FlatButton.CapsuleWidth(p, parts[0]), 24);
                host.Controls.Add(p);
                cx = p.Right + 8;
            }
            BackPill back;
            y += 32;
            host.Controls.Add(new FlatButton
            {
                Kind = FlatButtonKind.Link,
                Text = "Другой срок",
                Bounds = new Rectangle(WaveLeft, y, 110, 36),
            });
            host.Controls.Add(new FlatButton
            {
                Kind = FlatButtonKind.Quiet,
                Text = "Отмена",
                Bounds = new Rectangle(1000, y, 90, 36),
            });
            // The Quiet button spans x 1000–1090, so the back pill starts 6 pixels after it on the
            // same row.
            back = new BackPill { Location = new Point(1096, y) };
            host.Controls.Add(back);
            y += 48;

            cx = WaveLeft;
            foreach (PillTone tone in new[] { PillTone.Accent, PillTone.Success, PillTone.Warn,
                PillTone.Danger, PillTone.Neutral })
            {
                // Width is read only after Set, so cx advances by the width the pill reports once
                // its text and tone are applied.
                StatusPill small = new StatusPill { Location = new Point(cx, y), ShowDot = false };
                host.Controls.Add(small);
                // Success shows "В сети", Neutral shows "Без места", and the remaining three tones
                // all show "−25%".
                small.Set(tone == PillTone.Success ? "В сети" : tone == PillTone.Neutral ? "Без места" : "−25%", tone);
                cx += small.Width + 8;
            }
            y += 30;
            StatusPill large = new StatusPill { Location = new Point(WaveLeft, y), Large = true, Glyph = LineIcons.Glyph.Clock };
            host.Controls.Add(large);
            large.Set("Осталось 2 дня", PillTone.Danger);
            // large.Right is read after large.Set, so the second large pill follows the first
            // one's width after Set.
            StatusPill plainLarge = new StatusPill
            {
                Location = new Point(large.Right + 8, y),
                Large = true,
                Glyph = LineIcons.Glyph.CircleCheck,
            };
            host.Controls.Add(plainLarge);
            plainLarge.Set("Активна", PillTone.Success);
            y += 40;

            cx = WaveLeft;
            foreach (GlyphTone tone in new[] { GlyphTone.Brand, GlyphTone.Success, GlyphTone.Warn,
                GlyphTone.Danger, GlyphTone.Neutral })
            {
                // Only the Warn tone gets the warning glyph. Each circle is 48 pixels with a
                // 56-pixel step, so five circles span 48 + 4 × 56 = 272 pixels.
                LineIcons.Glyph mark = tone == GlyphTone.Warn ? LineIcons.Glyph.Warning : LineIcons.Glyph.Shield;
                host.Controls.Add(new GlyphCircle
                {
                    Bounds = new Rectangle(cx, y, 48, 48),
                    Tone = tone,
                    Glyph = mark,
                });
                cx += 56;
            }
            y += 56;
            cx = WaveLeft;
            foreach (DevicePlatform platform in new[] { DevicePlatform.Windows, DevicePlatform.Apple,
                DevicePlatform.Android, DevicePlatform.Tv, DevicePlatform.Other })
            {
                // Platform icons are 36 pixels with a 44-pixel step, which leaves an 8-pixel gap.
                host.Controls.Add(new PlatformIcon
                {
                    Bounds = new Rectangle(cx, y, 36, 36),
                    Platform = platform,
                    BackColor = Brand.Bg,
                });
                cx += 44;
            }
            y += 48;
            // Step numbers, unchecked and checked marks, and off and on switches share one row at
            // literal x positions. Each control kind gets its own small y offset.
            host.Controls.Add(new StepNumber { Location = new Point(WaveLeft, y + 4), Number = 1, BackColor = Brand.Bg });
            host.Controls.Add(new StepNumber { Location = new Point(910, y + 4), Number = 2, BackColor = Brand.Bg });
            host.Controls.Add(new ChoiceMark { Location = new Point(946, y + 6), BackColor = Brand.Bg });
            host.Controls.Add(new ChoiceMark { Location = new Point(972, y + 6), Checked = true, BackColor = Brand.Bg });
            host.Controls.Add(new ToggleSwitch { Location = new Point(1004, y + 2), BackColor = Brand.Bg });
            host.Controls.Add(new ToggleSwitch { Location = new Point(1058, y + 2), Checked = true, BackColor = Brand.Bg });
            y += 40;

            SegmentedChoice segment = new SegmentedChoice { Bounds = new Rectangle(WaveLeft, y, 340, 40), BackColor = Brand.Bg };
            segment.SetOptions("Личная", "Семейная");
            host.Controls.Add(segment);
            // The cursor advances by the control's current Height rather than the literal 40
            // passed in Bounds.
            y += segment.Height + 16;

            // The card starts 6 pixels left of WaveLeft and is 12 pixels wider. The rows sit at
            // (6, 6) inside it, so their left edges line up with the column at 880. The card size
            // works out to 352 × (12 + 72 + 64) = 352 × 148.
            int inset = 6;
            Card tileCard = new Card
            {
                Bounds = new Rectangle(WaveLeft - inset, y, 340 + inset * 2, inset * 2 + 72 + 64),
            };
            host.Controls.Add(tileCard);
            TileRow first = new TileRow
            {
                Bounds = new Rectangle(inset, inset, 340, 72),
                Glyph = LineIcons.Glyph.CreditCard, Title = "Оплата и карты", Subtitle = "МИР •• 4242",
                Clickable = true, Place = TileRowPlace.First,
            };
            tileCard.Controls.Add(first);
            TileRow second = new TileRow
            {
                Bounds = new Rectangle(inset, first.Bottom, 340, 64),
                Glyph = LineIcons.Glyph.ReceiptText, Title = "История платежей", Value = "3",
                Clickable = true, ShowDivider = true, Place = TileRowPlace.Last,
            };
            tileCard.Controls.Add(second);
            // The hover look is forced after the row is added, so the snapshot shows it without a
            // mouse over it.
            second.ForceHover(true);
            y += tileCard.Height + 8;

            LabeledField mail = new LabeledField
            {
                Bounds = new Rectangle(WaveLeft, y, 340, 60),
                Label = "Почта", Glyph = LineIcons.Glyph.Mail, Cue = "name@example.com",
            };
            host.Controls.Add(mail);
            y += 68;
            LabeledField password = new LabeledField
            {
                Bounds = new Rectangle(WaveLeft, y, 340, 60),
                Label = "Пароль", Glyph = LineIcons.Glyph.Lock, Password = true, Text = "secret",
            };
            host.Controls.Add(password);
            // The field heights are 60 with an 8-pixel gap after the first field. The larger
            // 12-pixel gap after the password field separates the fields from the empty state.
            y += 72;

            EmptyState empty = new EmptyState
            {
                Location = new Point(WaveLeft, y),
                Glyph = LineIcons.Glyph.ReceiptText,
                Title = "Платежей пока нет",
                Body = "Здесь появятся оплаты подписки и пакетов трафика",
            };
            empty.SetAction("Выбрать тариф", null);
            host.Controls.Add(empty);
            // The empty state gets only a Location. Arrange is called after the control is added,
            // with the 340-pixel column width used by the tile and field rows above.
            empty.Arrange(340);
        }

        private void BuildDials(Control host)
        {
            host.Controls.Add(SectionTitle("Кнопка подключения", 24, 14, 500));
            host.Controls.Add(Caption("состояние читается формой кольца, а не только цветом",
                24, 36, 700, Brand.TextMuted, Brand.FontSmall, ContentAlignment.MiddleLeft));
            UiConnectionState[] states =
            {
                UiConnectionState.Disconnected, UiConnectionState.Connecting, UiConnectionState.Connected,
                UiConnectionState.Disconnecting, UiConnectionState.Error,
            };
            string[] labels = { "Отключено", "Подключение…", "Подключено", "Отключение…", "Ошибка" };
            // Только левая часть рабочей области: правее, от WaveLeft, живут новые виды.
            int half = Math.Min(ClientSize.Width, WaveLeft) - Padding.Horizontal;
            // The dials' total width is 5 × 150 + 4 × 18 = 822, so startX = (878 − 822) / 2 = 28.
            // The dials land at 28, 196, 364, 532 and 700, and the last one ends at 850, before
            // WaveLeft.
            int startX = (half - (states.Length * 150 + (states.Length - 1) * 18)) / 2;
            for (int i = 0; i < states.Length; i++)
            {
                // Each step is 168 pixels: a 150-pixel dial plus an 18-pixel gap. Its caption goes
                // at y 216, just under the dial's bottom edge at 60 + 150 = 210.
                ConnectDial dial = new ConnectDial
                {
                    Bounds = new Rectangle(startX + i * 168, 60, 150, 150),
                    State = states[i],
                    BackColor = Brand.Bg,
                };
                host.Controls.Add(dial);
                host.Controls.Add(Caption(labels[i], startX + i * 168, 216, 150, Brand.TextMuted,
                    Brand.FontSmallBold, ContentAlignment.MiddleCenter));
            }
        }

        private void BuildButtonsCard(Control host)
        {
            host.Controls.Add(SectionTitle("Кнопки, пилюли, поверхность", 24, 246, 500));
            // The card spans x 24–540, and the pill card starts at 556, which leaves a 16-pixel
            // gap. Both cards share y 272 and height 294.
            Card card = new Card { Bounds = new Rectangle(24, 272, 516, 294) };
            host.Controls.Add(card);
            // Text inside the card uses a white background, the same colour given to the buttons,
            // instead of the Brand.Bg default.
            card.Controls.Add(Caption("Основная", 22, 16, 240, Brand.Text, Brand.FontSmallBold,
                ContentAlignment.MiddleLeft, Color.White));
            // The rows start at 38, 126 and 214, which is 88 apart. Each step fits a 38-pixel
            // button, the 4-pixel gap and the 20-pixel state caption, with its section label 22
            // pixels above the next row.
            AddButtonRow(card, FlatButtonKind.Primary, 38);
            card.Controls.Add(Caption("Второстепенная", 22, 104, 240, Brand.Text, Brand.FontSmallBold,
                ContentAlignment.MiddleLeft, Color.White));
            AddButtonRow(card, FlatButtonKind.Secondary, 126);
            card.Controls.Add(Caption("Тональная", 22, 192, 240, Brand.Text, Brand.FontSmallBold,
                ContentAlignment.MiddleLeft, Color.White));
            AddButtonRow(card, FlatButtonKind.Tonal, 214);
        }

        private void AddButtonRow(Control host, FlatButtonKind kind, int y)
        {
            // The column index sets the state: 0 is normal, 1 has hover forced, 2 has pressed
            // forced, and 3 is disabled through Enabled.
            string[] captions = { "обычная", "наведение", "нажатие", "выключена" };
            for (int i = 0; i < captions.Length; i++)
            {
                // Columns sit at x 22, 142, 262 and 382. The last one ends at 488, inside the
                // 516-pixel card.
                FlatButton button = new FlatButton
                {
                    Kind = kind,
                    Text = kind == FlatButtonKind.Tonal ? "Выбрать тариф"
                        : kind == FlatButtonKind.Primary ? "Продлить" : "Подробнее",
                    Bounds = new Rectangle(22 + i * 120, y, 106, kind == FlatButtonKind.Tonal ? 32 : 38),
                    BackColor = Color.White,
                    Enabled = i != 3,
                };
                host.Controls.Add(button);
                // The states are forced after Add, as with the tile row above.
                button.ForceVisualState(i == 1, i == 2);
                // The caption sits at y + 42 for every kind. Under the 32-pixel Tonal button, the
                // gap is therefore 10 pixels instead of 4.
                host.Controls.Add(Caption(captions[i], 22 + i * 120, y + 38 + 4,
                    106, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleCenter, Color.White));
            }
        }

        private void BuildPillsCard(Control host)
        {
            Card card = new Card { Bounds = new Rectangle(556, 272, 298, 294) };
            host.Controls.Add(card);
            card.Controls.Add(Caption("Пилюли статуса", 22, 16, 240, Brand.Text, Brand.FontSmallBold,
                ContentAlignment.MiddleLeft, Color.White));
            // texts and tones are read with the same index, so tones must be at least as long as
            // texts. The two rows are 34 pixels apart.
            AddPillRow(card, 44, new[] { "Пробный доступ", "Подключено" }, new[] { PillTone.Accent, PillTone.Success });
            AddPillRow(card, 78, new[] { "Ошибка", "Только браузер" }, new[] { PillTone.Danger, PillTone.Neutral });
            card.Controls.Add(Caption("Поверхность", 22, 116, 240, Brand.Text, Brand.FontSmallBold,
                ContentAlignment.MiddleLeft, Color.White));
            // A height of 36 with TopLeft alignment leaves room for both lines of the text split
            // by "\n". The other overloads fix the height at 20.
            card.Controls.Add(Caption("белая плитка со скруглением " + 14 + " px,\nбез рамки и тени — отделяется тоном",
                22, 138, 250, Brand.TextMuted, Brand.FontSmall, ContentAlignment.TopLeft, Color.White, 36));
        }

        private static void AddPillRow(Control host, int y, string[] texts, PillTone[] tones)
        {
            // x advances by each pill's width after Set, plus 10, so the pills in a row never
            // overlap whatever their text.
            int x = 22;
            for (int i = 0; i < texts.Length; i++)
            {
                StatusPill pill = new StatusPill { Location = new Point(x, y), BackColor = Color.White };
                host.Controls.Add(pill);
                pill.Set(texts[i], tones[i]);
                x += pill.Width + 10;
            }
        }

        private void BuildFooter(Control host)
        {
            // The footer lines are plain labels, mostly 18 pixels apart from y 574, with one
            // 20-pixel step at 700–720. They list preview arguments as text, and nothing in this
            // form parses them.
            host.Controls.Add(Caption("Segoe UI · палитра основного клиента · GDI+ со сглаживанием и двойной буферизацией",
                24, 574, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "экраны: --ui-preview=main[:none|anon|trial-email|lastday|active|active-autorenew|active-ending|expired|traffic-out|devices|signedout|connecting|connected|error|proxy|fallback|leak|ext|update]",
                24, 592, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=payment[:waiting|waiting-shell|waiting-unseen|checking|paid|offline|cached|pricechanged|offer] · =chat[:offline|loading|empty]",
                24, 610, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=auth[:register|code|recover|reset|done][-error|-busy] · =profile[:expired|noemail|nokey] · =settings · =logs · =bypass[:empty|warn]",
                24, 628, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=phone[:server] · =adddevice · =quest[:friends] · =notices[:empty] · =clock[:failed|fixed] · =main:notice-expiring|notice-autorenew · =profile:active|active-autorenew|autorenew",
                24, 646, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=tunnel[:причина] · =proxy[:причина] · =browser[:вид] · =extensions[:firefox|many|policy|unknown|ok] · =section:раздел · =devices[:empty] · =payments[:empty] · =offer · =legal[:privacy]",
                24, 664, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=main:family|devices-over|trial-traffic-out|suspended|paywall|trial-ended · =payment:active|active-family|active-over|active-notopups|upgrade|renew",
                24, 682, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "--ui-preview-area=ШxВ[@96|120|144|168|192] (только с --ui-preview: раскладка как на том экране) · =main:состояние+quest · =main:состояние@NN",
                24, 700, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=main:traffic-out-dialog|update-dialog|update-mandatory|price-changed-dialog|tg-proxy-path|ended-paid|ended-trial|denied",
                24, 720, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=billing[:empty|detach] · =promo[:legal|downgrade|xmenu] · =devices:detail|unlink-all · =auth:leave-paid · =section:billing|legal|auth:состояние",
                24, 738, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            // The toast and tip section sits below the last footer line at 738.
            BuildToastAndTip(host);
        }

        private static void BuildToastAndTip(Control host)
        {
            // Всплывашки — готовые рисунки без таймера (снимок статичен), подсказка — рядом ниже.
            host.Controls.Add(SectionTitle("Всплывашка и подсказка", 24, 780, 500));
            int x = 24;
            // The first sample has no action text and the second has "Отменить". A null bitmap
            // from Toast.Sample is skipped without moving x.
            foreach (string[] sample in new[] { new[] { "Скопировано", null }, new[] { "Удалено", "Отменить" } })
            {
                Bitmap plate = Toast.Sample(sample[0], sample[1]);
                if (plate != null)
                {
                    // With Normal size mode, the bitmap is drawn at its native size, and Bounds
                    // matches that size exactly.
                    PictureBox box = new PictureBox
                    {
                        Image = plate,
                        SizeMode = PictureBoxSizeMode.Normal,
                        BackColor = Brand.Bg,
                        Bounds = new Rectangle(x, 812, plate.Width, plate.Height),
                    };
                    host.Controls.Add(box);
                    x += plate.Width + 16;
                }
            }
            // The tip sits at a fixed y of 866, below the toast row at 812.
            host.Controls.Add(new TipSample("Сейчас: ↓ 1,2 Мбит/с · ↑ 0,3 Мбит/с\nЗа сеанс: ↓ 340 МБ · ↑ 52 МБ")
            {
                Location = new Point(24, 866),
            });
        }

        /// <summary>
        /// A section heading is a Caption with the heading font, the Text colour, a Brand.Bg
        /// background and a height of 20.
        /// </summary>
        private static Label SectionTitle(string text, int x, int y, int width)
        {
            return Caption(text, x, y, width, Brand.Text, Brand.FontHeading, ContentAlignment.MiddleLeft);
        }

        /// <summary>
        /// Both short overloads forward to the last one. The defaults are a Brand.Bg background and
        /// a 20-pixel height.
        /// </summary>
        private static Label Caption(string text, int x, int y, int width, Color color, Font font,
            ContentAlignment align)
        {
            return Caption(text, x, y, width, color, font, align, Brand.Bg, 20);
        }

        private static Label Caption(string text, int x, int y, int width, Color color, Font font,
            ContentAlignment align, Color back)
        {
            return Caption(text, x, y, width, color, font, align, back, 20);
        }

        private static Label Caption(string text, int x, int y, int width, Color color, Font font,
            ContentAlignment align, Color back, int height)
        {
            // AutoSize is false, so each label keeps exactly the bounds it was given whatever its
            // text length.
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = new Rectangle(x, y, width, height),
                Font = font,
                ForeColor = color,
                BackColor = back,
                TextAlign = align,
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The frame is drawn after base.OnPaint, so it lies on top of the background. The
            // one-pixel Padding keeps child controls off these edge pixels.
            base.OnPaint(e);
            // DrawRectangle with a one-pixel pen covers x through x + width, so Width − 1 and
            // Height − 1 keep the right and bottom lines inside the form.
            using (Pen frame = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1F))
                e.Graphics.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
        }

        /// <summary>
        /// This control renders the DarkToolTip look in place. Its size comes from
        /// DarkToolTip.SizeFor for the same text it paints.
        /// </summary>
        private sealed class TipSample : Control
        {
            public TipSample(string text)
            {
                // With these styles, all drawing happens in OnPaint, the separate background erase
                // is skipped, and painting is double-buffered.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
                Text = text;
                Size = DarkToolTip.SizeFor(text);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The whole client rectangle and the current Text go to DarkToolTip.Paint, which
                // is the only drawing this control does.
                DarkToolTip.Paint(e.Graphics, ClientRectangle, Text);
            }
        }
    }
}
