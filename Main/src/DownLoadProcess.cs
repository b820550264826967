using System;
using System.Drawing;
using System.Windows.Forms;

namespace Main
{
    /// <summary>
    /// Shows the progress of the installer download. Cancel stops the download; the dialog is
    /// closed by AutoUpdate when the download ends, cancelled or not.
    /// </summary>
    class DownLoadProcess : Form
    {
        ProgressBar m_progressBar;

        public DownLoadProcess()
        {
            this.Text = "Downloading";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(320, 80);

            m_progressBar = new ProgressBar();
            m_progressBar.Minimum = 0;
            m_progressBar.Maximum = 100;
            m_progressBar.SetBounds(12, 12, 296, 22);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.SetBounds(220, 46, 88, 24);
            cancel.Click += new EventHandler(OnCancelClick);

            this.Controls.AddRange(new Control[] { m_progressBar, cancel });
        }

        public void SetProgressBar(int p_percent)
        {
            m_progressBar.Value = p_percent;
        }

        void OnCancelClick(object sender, EventArgs e)
        {
            AutoUpdate.UserCancel();
        }
    }
}
