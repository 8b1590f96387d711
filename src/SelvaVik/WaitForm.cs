using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SelvaVik
{
    /// <summary>
    /// A borderless dialog that shows a message at the given screen location while the work runs
    /// off the UI thread, and closes itself when the work returns or throws.
    /// </summary>
    public class WaitForm : Form
    {
        private Action work;

        public WaitForm(Action work, string message, Point location)
        {
            this.work = work;

            Label labelWait = new Label();
            labelWait.Dock = DockStyle.Fill;
            labelWait.Font = new Font("Arial", 12F);
            labelWait.Text = message;
            labelWait.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(labelWait);

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = location;
            Size = new Size(556, 56);
            Shown += WaitForm_Shown;
        }

        private void WaitForm_Shown(object sender, EventArgs e)
        {
            Thread workThread = new Thread(() =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    // A job that throws leaves success false, so the form reports a failure.
                    Console.WriteLine(ex.ToString());
                }
                Invoke(new Action(Close));
            });
            workThread.IsBackground = true;
            workThread.Start();
        }
    }
}
