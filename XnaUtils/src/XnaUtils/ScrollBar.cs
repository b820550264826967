/*
 * Vertical scroll bar of a list box: up and down arrows, a track and a thumb sized by how much of
 * the range one page shows. TrackPosition is the first shown item of the range [start, end) and
 * stays between start and end minus a page. The arrows move it by one, clicks on the track by a
 * page, and the thumb can be dragged. Elements: 0 track, 1 up arrow, 2 down arrow, 3 thumb.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Rectangle = System.Drawing.Rectangle;

namespace XnaUtils
{
    /// <summary>
    /// Keeps a scroll position over the range [m_start, m_end) with a page size, and turns clicks
    /// and drags into changes of it. Every setter and Scroll store the new value, clamp it with Cap
    /// and recompute the thumb. After each of them, the position lies in [start, end - page], or at
    /// start when the whole range fits one page. UpdateRectangles splits the bounding box into
    /// square arrows at each end and the track between them.
    /// </summary>
    public class ScrollBar : Control
    {
        const int MinimumThumbSize = 8;
        int m_position = 0;
        int m_pageSize = 1;
        int m_start = 0;
        int m_end = 1;
        bool m_showThumb = false;
        bool m_isDragging = false;
        /// <summary>
        /// Distance from the thumb's top to the pointer when a drag starts, so the thumb does not
        /// jump under the cursor.
        /// </summary>
        int m_thumbOffsetY = 0;
        Rectangle m_upButtonRect, m_downButtonRect, m_trackRect, m_thumbRect;

        public ScrollBar(Dialog parent)
            : base(parent)
        {
            controlType = ControlType.Scrollbar;
        }

        public int TrackPosition
        {
            get { return m_position; }
            set
            {
                m_position = value;
                Cap();
                UpdateThumbRectangle();
            }
        }

        public int PageSize
        {
            get { return m_pageSize; }
            set
            {
                m_pageSize = value;
                Cap();
                UpdateThumbRectangle();
            }
        }

        public void SetTrackRange(int p_start, int p_end)
        {
            m_start = p_start;
            m_end = p_end;
            Cap();
            UpdateThumbRectangle();
        }

        public void Scroll(int p_delta)
        {
            m_position += p_delta;
            Cap();
            UpdateThumbRectangle();
        }

        void Cap()
        {
            // Example: with range [0, 20) and page 5, position 18 becomes 15 and -2 becomes 0.
            // With 3 items and page 5 the range fits, and the position is always 0.
            if (m_position < m_start || m_end - m_start <= m_pageSize)
                m_position = m_start;
            else if (m_position + m_pageSize > m_end)
                m_position = m_end - m_pageSize;
        }

        protected override void UpdateRectangles()
        {
            base.UpdateRectangles();
            m_upButtonRect = new Rectangle(boundingBox.X, boundingBox.Y, boundingBox.Width, boundingBox.Width);
            m_downButtonRect = new Rectangle(boundingBox.X, boundingBox.Bottom - boundingBox.Width, boundingBox.Width, boundingBox.Width);
            m_trackRect = Rectangle.FromLTRB(boundingBox.X, m_upButtonRect.Bottom, boundingBox.Right, m_downButtonRect.Top);
            UpdateThumbRectangle();
        }

        void UpdateThumbRectangle()
        {
            // There is no thumb when everything fits or the page is empty; this also keeps the
            // divisor below above zero.
            m_showThumb = m_end - m_start > m_pageSize && m_pageSize > 0;
            if (!m_showThumb)
                return;
            // Example: a track 100 high, range 20 and page 5 give a thumb 100 * 5 / 20 = 25 high.
            // At position 15 it sits 15 * 75 / 15 = 75 below the track top, touching the bottom.
            // Its height never drops under MinimumThumbSize.
            int height = Math.Max(m_trackRect.Height * m_pageSize / (m_end - m_start), MinimumThumbSize);
            int y = m_trackRect.Top + (m_position - m_start) * (m_trackRect.Height - height) / (m_end - m_start - m_pageSize);
            m_thumbRect = new Rectangle(m_trackRect.X, y, m_trackRect.Width, height);
        }

        public override bool HandleMouse(NativeMethods.WindowMessage msg, System.Drawing.Point pt, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                    // Arrows step by one line, and track clicks above or below the thumb step by a
                    // page. A press on the thumb starts a drag. Anything else returns false, so
                    // the list behind can take it.
                    if (m_upButtonRect.Contains(pt))
                        Scroll(-1);
                    else if (m_downButtonRect.Contains(pt))
                        Scroll(1);
                    else if (m_showThumb && m_thumbRect.Contains(pt))
                    {
                        m_isDragging = true;
                        m_thumbOffsetY = pt.Y - m_thumbRect.Y;
                    }
                    else if (m_showThumb && m_trackRect.Contains(pt))
                        Scroll(pt.Y < m_thumbRect.Top ? -m_pageSize : m_pageSize);
                    else
                        return false;
                    return true;
                case NativeMethods.WindowMessage.LeftButtonUp:
                    if (!m_isDragging)
                        return false;
                    m_isDragging = false;
                    return true;
                case NativeMethods.WindowMessage.MouseMove:
                    if (!m_isDragging)
                        return false;
                    // This inverts the thumb placement. With room 75 and range minus page 15, a
                    // thumb top 40 below the track gives position 40 * 15 / 75 = 8. Cap clamps
                    // drags past either end, and when the thumb fills the track the position
                    // stays.
                    int room = m_trackRect.Height - m_thumbRect.Height;
                    if (room > 0)
                        m_position = m_start + (int)Math.Round((double)(pt.Y - m_thumbOffsetY - m_trackRect.Top) * (m_end - m_start - m_pageSize) / room);
                    Cap();
                    UpdateThumbRectangle();
                    return true;
            }
            return false;
        }

        public override void Render(GraphicsDevice device, float elapsedTime)
        {
            if (!IsVisible)
                return;
            ControlState state = IsEnabled ? ControlState.Normal : ControlState.Disabled;
            // All four elements follow the enabled state; the thumb is drawn only when
            // UpdateThumbRectangle showed it.
            for (int i = 0; i < 4; i++)
                ((Element)elementList[i]).TextureColor.Blend(state, elapsedTime);
            parentDialog.DrawSprite((Element)elementList[0], m_trackRect);
            parentDialog.DrawSprite((Element)elementList[1], m_upButtonRect);
            parentDialog.DrawSprite((Element)elementList[2], m_downButtonRect);
            if (m_showThumb)
                parentDialog.DrawSprite((Element)elementList[3], m_thumbRect);
        }
    }
}
