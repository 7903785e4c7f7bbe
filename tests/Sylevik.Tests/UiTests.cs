using System;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App;
using Sylevik.App.Ui;
using Xunit;

namespace Sylevik.Tests
{
    // Under Mono every Form's constructor measures text through libgdiplus and pango, which are
    // not safe from several threads at once: two forms built at once crashed the test host. The
    // classes that build forms or draw run alone, after the parallel tests.
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class FormsCollection
    {
        public const string Name = "forms and drawing";
    }

    [Collection(FormsCollection.Name)]
    public class UiTests
    {
        [Fact]
        public void SectionLadderDropsRoutesAndStepsBack()
        {
            SectionNav nav = new SectionNav();
            Assert.True(nav.Enter("profile"));
            Assert.False(nav.Enter("profile"));
            nav.SetCurrentState("Upgrade");
            Assert.True(nav.Enter("plans"));
            Assert.True(nav.Enter("auth"));
            Assert.True(nav.Enter("notices"));
            Assert.True(SectionNav.IsRoute(nav.Current));

            // A page entered over routes first takes them off the top.
            Assert.Equal(2, nav.DropRoutesOnTop());
            Assert.Equal(new[] { "profile", "plans" }, nav.Sections);
            Assert.Equal(0, nav.DropRoutesOnTop());

            Assert.True(nav.ReturnToTabRoot("profile"));
            Assert.Equal("Upgrade", nav.CurrentState);
            Assert.False(nav.ReturnToTabRoot("settings"));
            Assert.Null(nav.Back());
            Assert.Null(nav.Back());
        }

        [Fact]
        public void SectionColumnIsTakenOnce()
        {
            Assert.Equal(SectionColumn.Wide, SectionFit.ColumnFor(704 + 200, 200, 1f));
            Assert.Equal(SectionColumn.Page, SectionFit.ColumnFor(704 + 199, 200, 1f));
            Assert.Equal(SectionColumn.Page, SectionFit.ColumnFor(1000, 0, 1.5f));

            SectionFit.PrepareColumn(SectionColumn.Wide);
            Assert.Equal(SectionColumn.Wide, SectionFit.TakeColumn());
            Assert.Equal(SectionColumn.Page, SectionFit.TakeColumn());
        }

        [Fact]
        public void DialogCardFillsItsWindowOrSitsOverTheOwner()
        {
            using (NoticeDialog dialog = new NoticeDialog(LineIcons.Glyph.Info, GlyphTone.Brand, "Заголовок",
                "Текст уведомления", "Понятно", false, true, "Отмена"))
            {
                Assert.Equal(dialog.ClientSize, dialog.CardRect.Size);
                Assert.Equal(Point.Empty, dialog.CardRect.Location);
                Assert.Equal(dialog.BodyWidth + 64, dialog.CardRect.Width);

                // Over a tall owner the card is centred in the covered bounds.
                dialog.PlaceOver(new Rectangle(0, 0, 900, 900));
                Assert.Equal(new Size(900, 900), dialog.ClientSize);
                Assert.Equal((900 - dialog.CardRect.Width) / 2, dialog.CardRect.X);
                Assert.Equal((900 - dialog.CardRect.Height) / 2, dialog.CardRect.Y);
            }
        }

        [Fact]
        public void TallDialogBodyIsCappedOverAShortOwner()
        {
            using (NoticeDialog dialog = new NoticeDialog(LineIcons.Glyph.Info, GlyphTone.Brand, "Заголовок",
                "Текст", "Понятно", false, false))
            {
                dialog.SetBodyHeight(2000);
                dialog.ShellLayout();
                Assert.True(dialog.ShellBody.Height >= 2000);
                Assert.NotEqual(IntPtr.Zero, dialog.Handle);

                dialog.PlaceOver(new Rectangle(0, 0, 500, 400));
                Assert.True(dialog.CardRect.Height <= (int)(400 * DialogShell.MaxHeightShare));
                Assert.True(dialog.ShellBody.Height < 2000);
            }
        }

        [Fact]
        public void QrViewShowsACodeOnlyForText()
        {
            using (QrView view = new QrView())
            {
                view.Data = "vless://7f8e7c3e-2b1a-4c2e-9f00-000000000001@node.example:443?security=reality#Sylevik";
                Assert.True(view.HasCode);
                view.Data = string.Empty;
                Assert.False(view.HasCode);
            }

            bool[,] modules;
            Assert.True(QrCode.TryEncode("HELLO", out modules));
            int n = modules.GetLength(0);
            Assert.Equal(n, modules.GetLength(1));
            // Finder patterns: dark outer rings in three corners, light separators inside them.
            Assert.True(modules[0, 0] && modules[n - 1, 0] && modules[0, n - 1]);
            Assert.False(modules[1, 1]);
            Assert.False(QrCode.TryEncode(new string('9', 8000), out modules));
        }

        [Fact]
        public void SvgPathDataIsStrokedAndBadDataRefused()
        {
            using (Bitmap bitmap = new Bitmap(48, 48))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                // The update dialog's shield: curves, arcs and relative moves.
                LineIcons.DrawSvg(g, UpdateDialog.ShieldAlertPaths, new RectangleF(0, 0, 48, 48), Color.Black);
                // "M12 8v4" is the exclamation stroke: the middle of the grid at x = 12, y = 10.
                Assert.True(bitmap.GetPixel(24, 20).R < 128);
                // Outside the shield (the grid's top left corner) stays white.
                Assert.True(bitmap.GetPixel(10, 1).R > 200);

                Assert.Throws<FormatException>(() =>
                    LineIcons.DrawSvg(g, new[] { "M12 5 Q" }, new RectangleF(0, 0, 48, 48), Color.Black));
                Assert.Throws<FormatException>(() =>
                    LineIcons.DrawSvg(g, new[] { "M2 2 a2 2 0 2 1 4 4" }, new RectangleF(0, 0, 48, 48), Color.Black));
            }
        }

        [Fact]
        public void LongWordsWrapInsideTheWord()
        {
            Font font = Brand.FontBody;
            TextFormatFlags plain = ContentView.FlagsFor("два слова", font, 200);
            Assert.Equal(TextFormatFlags.WordBreak, plain & TextFormatFlags.WordBreak);
            Assert.Equal(TextFormatFlags.Default, plain & TextFormatFlags.TextBoxControl);
            TextFormatFlags longWord = ContentView.FlagsFor("https://example.com/" + new string('a', 200), font, 200);
            Assert.Equal(TextFormatFlags.TextBoxControl, longWord & TextFormatFlags.TextBoxControl);
        }

        // The iPhone page of "add a device" shows a QR code of the account page and, without
        // an e-mail on the account, asks for one in the profile first.
        [Fact]
        public void IphonePageShowsTheAccountPageQrAndAsksForTheEmailFirst()
        {
            using (PhoneForm form = new PhoneForm(PhoneForm.PhonePart.Iphone, null))
            {
                Assert.True(form.Qr.HasCode);
                Assert.Equal("https://sylevik.example/lk", form.QrData);
                Assert.Contains("«Профиль»", form.ShownSteps[0]);
                bool profile = false;
                form.ProfileRequested += (s, e) => profile = true;
                form.PressProfile();
                Assert.True(profile);
            }
            using (PhoneForm form = new PhoneForm(PhoneForm.PhonePart.Iphone, "me@example.com"))
            {
                Assert.DoesNotContain(form.ShownSteps, step => step.Contains("«Профиль»"));
            }
        }
    }
}
