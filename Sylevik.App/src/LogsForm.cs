using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    // The program's log for the user to read or copy into a support message: the last part of
    // the app log file, newest at the bottom, in a section or in a window of its own.
    internal sealed class LogsForm : Form
    {
        private const int WindowWidth = 600;
        private const int WindowHeight = 560;
        // The tail shown: enough for the recent sessions without loading a whole 2 MB file.
        private const int TailBytes = 256 * 1024;

        private static readonly Font MonoFont = new Font(FontFamily.GenericMonospace, 8.25f);

        private readonly TextBox _text;
        private readonly FlatButton _copy;
        private readonly FlatButton _refresh;
        private readonly FlatButton _send;
        private readonly Panel _actions;

        public event EventHandler SendLogRequested;

        public LogsForm()
        {
            Text = "Sylevik — Журнал";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            KeyPreview = true;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            ClientSize = new Size(WindowWidth, WindowHeight);

            _text = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                WordWrap = false,
                ScrollBars = ScrollBars.Both,
                BorderStyle = BorderStyle.None,
                BackColor = Brand.Surface,
                ForeColor = Brand.Text,
                Font = MonoFont,
                Dock = DockStyle.Fill,
            };
            _actions = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Brand.Bg, Padding = new Padding(16, 10, 16, 10) };
            _refresh = new FlatButton { Kind = FlatButtonKind.Tonal, Text = "Обновить", Dock = DockStyle.Right, Width = 120 };
            _copy = new FlatButton { Kind = FlatButtonKind.Primary, Text = "Скопировать", Dock = DockStyle.Left, Width = 160 };
            _send = new FlatButton { Kind = FlatButtonKind.Tonal, Text = "Отправить в поддержку", Dock = DockStyle.Right, Width = 200 };
            _refresh.Click += delegate { LoadLog(); };
            _copy.Click += delegate { CopyLog(); };
            _send.Click += delegate { if (SendLogRequested != null) SendLogRequested(this, EventArgs.Empty); };
            _actions.Controls.Add(_copy);
            _actions.Controls.Add(_send);
            _actions.Controls.Add(_refresh);

            TitleBar title = new TitleBar { Text = "Журнал", ShowMinimize = false, TitleMode = SectionTitleMode.Centered };
            title.CloseRequested += (a, b) => Close();

            Controls.Add(_text);
            Controls.Add(_actions);
            Controls.Add(title);
            Dpi.ApplyDesignScale(this);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LoadLog();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape && TopLevel)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void LoadLog()
        {
            AppLog.Flush(1000);
            _text.Text = ReadTail(AppPaths.AppLogPath, TailBytes);
            _text.SelectionStart = _text.TextLength;
            _text.ScrollToCaret();
        }

        private void CopyLog()
        {
            try
            {
                if (_text.TextLength > 0) Clipboard.SetText(_text.Text);
                _copy.Text = "Скопировано";
            }
            catch (Exception ex)
            {
                // Another program may hold the clipboard open.
                AppLog.Write("logs_copy_fail " + ex.GetType().Name);
                _copy.Text = "Не удалось скопировать";
            }
        }

        // The last maxBytes of a text file that the logger may be writing at the same time, cut
        // at a line start. A missing or unreadable file reads as a one-line note.
        internal static string ReadTail(string path, int maxBytes)
        {
            try
            {
                int read;
                return LogTail.ReadTailText(path, maxBytes, out read).Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
            catch (FileNotFoundException)
            {
                return "Журнал пока пуст.";
            }
            catch (DirectoryNotFoundException)
            {
                return "Журнал пока пуст.";
            }
            catch (IOException ex)
            {
                return "Журнал не открылся: " + ex.Message;
            }
            catch (UnauthorizedAccessException ex)
            {
                return "Журнал не открылся: " + ex.Message;
            }
        }
    }
}
