/*
 * Base of every dialog control: an ID, a rectangle in its dialog's client coordinates (under the
 * caption when the dialog shows one), whether it is visible and enabled, the elements it draws
 * with, and the handlers its dialog calls. HandleKeyboard gets key and character messages while
 * the control has the focus; HandleMouse gets mouse messages with the point in client
 * coordinates while the control has the focus or lies under the mouse; OnMouseEnter and
 * OnMouseExit follow the mouse across it; OnHotKey runs for its hot key; Render draws it once a
 * frame. A handler returns true when it used the message.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
    public class Control
    {
        protected Dialog parentDialog;
        protected internal ControlType controlType;
        /// <summary>
        /// The control's Element objects, by part index; the dialog fills it from its defaults.
        /// </summary>
        protected ArrayList elementList = new ArrayList();
        protected System.Drawing.Rectangle boundingBox;
        protected bool isMouseOver = false;
        protected bool hasFocus = false;
        protected internal Keys hotKey = Keys.None;
        public bool isDefault = false;

        int m_id;
        int m_x, m_y, m_width, m_height;
        bool m_visible = true;
        bool m_enabled = true;

        public Control(Dialog p_parent)
        {
            parentDialog = p_parent;
        }

        public int ID
        {
            get { return m_id; }
            set { m_id = value; }
        }

        public bool IsVisible
        {
            get { return m_visible; }
            set { m_visible = value; }
        }

        public bool IsEnabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }

        public int Width
        {
            get { return m_width; }
        }

        public int Height
        {
            get { return m_height; }
        }

        public Dialog Parent
        {
            get { return parentDialog; }
        }

        public void SetLocation(int p_x, int p_y)
        {
            m_x = p_x;
            m_y = p_y;
            UpdateRectangles();
        }

        public void SetSize(int p_width, int p_height)
        {
            m_width = p_width;
            m_height = p_height;
            UpdateRectangles();
        }

        public System.Drawing.Point GetLocation()
        {
            return new System.Drawing.Point(m_x, m_y);
        }

        /// <summary>
        /// Drops the hover state, as after a dialog change that the mouse did not cause.
        /// </summary>
        public virtual void Refresh()
        {
            isMouseOver = false;
        }

        public virtual bool CanHaveFocus
        {
            get { return false; }
        }

        public virtual void OnFocusIn()
        {
            hasFocus = true;
        }

        public virtual void OnFocusOut()
        {
            hasFocus = false;
        }

        public virtual void OnMouseEnter()
        {
            isMouseOver = true;
        }

        public virtual void OnMouseExit()
        {
            isMouseOver = false;
        }

        public virtual void OnHotKey()
        {
        }

        public virtual bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            return false;
        }

        public virtual bool HandleMouse(NativeMethods.WindowMessage msg, System.Drawing.Point pt, IntPtr wParam, IntPtr lParam)
        {
            return false;
        }

        public virtual void Render(GraphicsDevice device, float elapsedTime)
        {
        }

        public virtual bool ContainsPoint(System.Drawing.Point pt)
        {
            return boundingBox.Contains(pt);
        }

        /// <summary>
        /// Recomputes the rectangles after a move or resize; subclasses add their inner ones.
        /// </summary>
        protected virtual void UpdateRectangles()
        {
            boundingBox = new System.Drawing.Rectangle(m_x, m_y, m_width, m_height);
        }

        /// <summary>
        /// Runs once the dialog has given the control its elements.
        /// </summary>
        protected internal virtual void OnInitialize()
        {
        }

        internal void SetElement(uint p_index, Element p_element)
        {
            while (elementList.Count <= p_index)
                elementList.Add(null);
            elementList[(int)p_index] = p_element;
        }

        /// <summary>
        /// The wheel rotation in notches (120 units each) from a wheel message's wParam, positive
        /// when rolled away from the user.
        /// </summary>
        protected static int WheelNotches(IntPtr wParam)
        {
            return NativeMethods.HiWord((uint)wParam.ToInt64()) / 120;
        }
    }
}
