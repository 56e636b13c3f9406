using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelvaTix.WordAddIn.UI
{
    /// <summary>
    /// A small modal dialog with a marquee bar and Cancel, shown while work runs on another thread.
    /// </summary>
    public class ProgressDialog : Form
    {
        private readonly Label message;
        private readonly Button stopButton;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private bool finished;

        private ProgressDialog(string text)
        {
            Text = Strings.ProductName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 110);

            message = new Label
            {
                Text = text,
                Location = new Point(12, 14),
                Size = new Size(336, 20),
                AutoEllipsis = true
            };
            ProgressBar bar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                Location = new Point(12, 40),
                Size = new Size(336, 18)
            };
            stopButton = new Button
            {
                Text = Strings.CancelButton,
                Location = new Point(260, 72),
                Size = new Size(88, 26)
            };
            stopButton.Click += (s, e) => Stop();
            Controls.Add(message);
            Controls.Add(bar);
            Controls.Add(stopButton);
        }

        /// <summary>
        /// Runs the work with the dialog up and gives back its result; an exception from the work
        /// is thrown again here, unchanged.
        /// </summary>
        public static T Run<T>(IWin32Window owner, string text, Func<CancellationToken, T> work)
        {
            T result = default(T);
            ExceptionDispatchInfo failure = null;
            using (ProgressDialog dialog = new ProgressDialog(text))
            {
                // Started once the dialog is up, so the work can always post its end back to it.
                dialog.Shown += (s, e) => Task.Run(() =>
                {
                    try { result = work(dialog.cancel.Token); }
                    catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
                    dialog.BeginInvoke(new Action(dialog.Finish));
                });
                // A close from outside (Alt+F4) only asks the work to stop; the work's end closes it.
                dialog.FormClosing += (s, e) =>
                {
                    if (!dialog.finished) { dialog.Stop(); e.Cancel = true; }
                };
                dialog.ShowDialog(owner);
                dialog.cancel.Dispose();
            }
            if (failure != null) { failure.Throw(); }
            return result;
        }

        private void Stop()
        {
            cancel.Cancel();
            stopButton.Enabled = false;
            message.Text = Strings.Stopping;
        }

        private void Finish()
        {
            finished = true;
            Close();
        }
    }
}
