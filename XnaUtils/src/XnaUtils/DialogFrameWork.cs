/*
 * What the dialogs of one rendering view share: the window they are drawn in and its graphics
 * device.
 */
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
    public class DialogFrameWork
    {
        System.Windows.Forms.Control m_form;
        GraphicsDevice m_device;

        public DialogFrameWork(System.Windows.Forms.Control p_form, GraphicsDevice p_device)
        {
            m_form = p_form;
            m_device = p_device;
        }

        public System.Windows.Forms.Control Form
        {
            get { return m_form; }
        }

        public GraphicsDevice Device
        {
            get { return m_device; }
        }
    }
}
