/*
 * Builds a small fixed-size prompt in code and shows it modally from the constructor, so creating
 * the object blocks until the user closes it. Update returns OK, and then AutoUpdate starts the
 * installer process. Change log opens the log and leaves the prompt open. Cancel, or Escape
 * through CancelButton, returns Cancel, and nothing starts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Main
{
    /// <summary>
    /// Tells that a newer version is out and offers to install it or to show its change log.
    /// Shown modally by the constructor.
    /// </summary>
    class DlgUpdate : Form
    {
        public DlgUpdate(IWin32Window p_parent, string p_oldVersion, string p_newVersion, string p_widgetName)
        {
            this.Text = p_widgetName + " update";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(360, 110);

            Label label = new Label();
            label.Text = "A new version of " + p_widgetName + " is available.\n" +
                         "Your version: " + p_oldVersion + "\nNew version: " + p_newVersion;
            // The label is 54 pixels high, which holds the three lines of text built above.
            label.SetBounds(12, 12, 336, 54);

            Button update = new Button();
            update.Text = "Update";
            // Because the button has a DialogResult, a click closes the modal dialog with OK
            // without any handler.
            update.DialogResult = DialogResult.OK;
            update.SetBounds(12, 76, 100, 24);

            Button changelog = new Button();
            changelog.Text = "Change log";
            // This button has no DialogResult, so clicking it shows the log without closing the
            // prompt.
            changelog.SetBounds(130, 76, 100, 24);
            changelog.Click += new EventHandler(OnChangelogClick);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(248, 76, 100, 24);

            this.Controls.AddRange(new Control[] { label, update, changelog, cancel });
            // Enter presses Update and Escape presses Cancel.
            this.AcceptButton = update;
            this.CancelButton = cancel;

            if (ShowDialog(p_parent) == DialogResult.OK)
                AutoUpdate.StartProcess();
        }

        void OnChangelogClick(object sender, EventArgs e)
        {
            AutoUpdate.ShowChangelog();
        }
    }
}
