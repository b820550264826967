using System;
using System.Windows.Forms;

namespace Main
{
    /// <summary>
    /// The program as a control hosted in a web page: like MainForm, but the controller is started
    /// with runFromBrowser set, and the page can ask for its background color.
    /// </summary>
    public class IEMainUserControl : UserControl, AxMyControl
    {
        private bool m_userBGColor = false;

        public bool UserBGColor
        {
            get { return m_userBGColor; }
            set
            {
                m_userBGColor = value;
                if (m_userBGColor)
                    Controller.g_controller.ChangeBackgroundColor(new Microsoft.Xna.Framework.Color(BackColor.R, BackColor.G, BackColor.B, BackColor.A));
            }
        }

        public IEMainUserControl()
        {
            Controller.g_controller = new Controller();
            Controller.g_mainUserControl = this;
            Controller.g_controller.InitBeforeMainFormInitialized();

            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque, true);
            this.KeyDown += new KeyEventHandler(Controller.g_controller.MainFormKeyDown);
            this.Resize += new EventHandler(IEMainUserControl_Resize);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Controller.g_controller.InitAfterMainFormInitialized(true);
        }

        protected override void WndProc(ref Message m)
        {
            // The controller's "handled" keeps a message from its later handlers only: the form
            // still gets every message, so its key events come while the preferences are open.
            if (Controller.g_controller != null)
                Controller.g_controller.WndProc(ref m);
            base.WndProc(ref m);
        }

        void IEMainUserControl_Resize(object sender, EventArgs e)
        {
            Controller.g_controller.MainFormResized();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Controller.g_controller.ExitBeforeMainFormExit();
                Controller.g_controller.ExitAfterMainFormExit();
            }
            base.Dispose(disposing);
        }
    }
}
