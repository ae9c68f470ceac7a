/*
 * Builds the whole updater window layout once in the constructor. Small setters push status text,
 * step progress, download progress, release-note HTML and log lines into the window. The form
 * turns down every close request until AllowClose is called, so the code driving the update
 * decides when the window may go away.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalmeNix
{
    /// <summary>
    /// The updater window: release notes, status, progress of the step and of the download, and the log.
    /// </summary>
    internal sealed class UpdaterForm : Form
    {
        private readonly Label statusLabel;
        private readonly Label fileProgressLabel;
        private readonly ProgressBar fileProgressBar;
        private readonly ProgressBar bytesProgressBar;
        private readonly WebBrowser notesBrowser;
        private readonly TextBox logTextBox;
        /// <summary>
        /// False from construction until AllowClose is called; the FormClosing handler cancels
        /// every close while it is false.
        /// </summary>
        private bool closeAllowed;

        internal UpdaterForm()
        {
            Text = UpdaterLocale.UpdaterTitle;
            ClientSize = new Size(640, 520);
            StartPosition = FormStartPosition.CenterScreen;

            statusLabel = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
            notesBrowser = new WebBrowser { Dock = DockStyle.Fill, AllowWebBrowserDrop = false };
            fileProgressLabel = new Label { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
            fileProgressBar = new ProgressBar { Dock = DockStyle.Bottom, Height = 18 };
            bytesProgressBar = new ProgressBar { Dock = DockStyle.Bottom, Height = 18 };
            logTextBox = new TextBox
            {
                Dock = DockStyle.Bottom,
                Height = 140,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical
            };

            // Docking takes controls from the last added to the first. The status label, added
            // last, takes the top and the log takes the very bottom. The byte bar, the file bar
            // and the file label then stack upward above the log. The notes browser, added first,
            // fills whatever space remains.
            Controls.Add(notesBrowser);
            Controls.Add(fileProgressLabel);
            Controls.Add(fileProgressBar);
            Controls.Add(bytesProgressBar);
            Controls.Add(logTextBox);
            Controls.Add(statusLabel);
            // Applies to the window's close button and to Close() calls from code alike.
            FormClosing += (sender, e) => e.Cancel = !closeAllowed;
        }

        internal void SetStatus(string text)
        {
            statusLabel.Text = text;
        }

        internal void SetFileProgress(int current, int total, string text)
        {
            fileProgressLabel.Text = string.Format("({0}/{1}) {2}", current, total, text);
            // Maximum is kept at 1 or more and is set before Value, so Value always lands in
            // range. For example, current 3 with total 0 shows "(3/0)" and fills the bar to 1 of
            // 1.
            fileProgressBar.Maximum = Math.Max(total, 1);
            fileProgressBar.Value = Math.Min(Math.Max(current, 0), fileProgressBar.Maximum);
        }

        internal void SetBytesProgress(long current, long total)
        {
            // A total of zero or less is treated as unknown size, so the bar turns to a marquee
            // and Value is left as it was.
            bytesProgressBar.Style = total > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            if (total > 0)
            {
                // Gives a percentage in the default 0 to 100 range, with current capped at total:
                // 750 of 1000 bytes gives 75, and 1200 of 1000 gives 100.
                bytesProgressBar.Value = (int)(Math.Min(current, total) * 100 / total);
            }
        }

        internal void SetMarkdownHtml(string html)
        {
            notesBrowser.DocumentText = html;
        }

        internal void AppendLog(string text)
        {
            logTextBox.AppendText(text + Environment.NewLine);
        }

        internal void AllowClose()
        {
            closeAllowed = true;
        }
    }
}
