using System;
using System.Windows.Forms;

namespace Main
{
    /// <summary>
    /// The program's window: the controller renders into its client area and gets its messages,
    /// keys, size changes and closing.
    /// </summary>
    public class MainForm : Form
    {
        // true when the window only holds the control of a web page, which runs the controller
        private bool m_holdsControl = false;

        public MainForm()
        {
            Controller.g_controller = new Controller();
            Controller.g_mainForm = this;
            Controller.g_controller.InitBeforeMainFormInitialized();

            this.Text = "SphereBrowser";
            this.StartPosition = FormStartPosition.Manual;
            this.KeyPreview = true;
            // the scene is drawn over the whole client area: no background painting
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque, true);

            this.KeyDown += new KeyEventHandler(Controller.g_controller.MainFormKeyDown);
            this.Resize += new EventHandler(MainForm_Resize);
            this.FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
            this.FormClosed += new FormClosedEventHandler(MainForm_FormClosed);
        }

        /// <summary>
        /// Does the web page's part for IEMainUserControl outside a browser: a window that holds
        /// the control, and that the controller keeps on top, sizes and places.
        /// </summary>
        public MainForm(IEMainUserControl p_control)
        {
            m_holdsControl = true;
            Controller.g_mainForm = this;
            this.Text = "SphereBrowser";
            this.StartPosition = FormStartPosition.Manual;
            p_control.Dock = DockStyle.Fill;
            this.Controls.Add(p_control);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (m_holdsControl) return;
            Controller.g_controller.InitAfterMainFormInitialized(false);

            if (Main.Properties.Settings.Default.IsAutoUpdate)
                AutoUpdate.Start(true, Controller.g_controller.GetFirstWidgetName());
        }

        protected override void WndProc(ref Message m)
        {
            // The controller's "handled" keeps a message from its later handlers only: the form
            // still gets every message, so its key events come while the preferences are open.
            if (Controller.g_controller != null && !m_holdsControl)
                Controller.g_controller.WndProc(ref m);
            base.WndProc(ref m);
        }

        void MainForm_Resize(object sender, EventArgs e)
        {
            Controller.g_controller.MainFormResized();
        }

        void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Controller.g_controller.ExitBeforeMainFormExit();
        }

        void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Controller.g_controller.ExitAfterMainFormExit();
        }
    }
}
