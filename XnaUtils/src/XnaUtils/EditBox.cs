/*
 * A one-line text box. While it has the focus, WM_CHAR characters are typed in at the caret
 * (replacing a selection), Backspace and Delete remove text, the arrows, Home and End move the
 * caret (with Shift they extend the selection), Return raises Enter, and Ctrl+A, Ctrl+C, Ctrl+X
 * and Ctrl+V select all, copy, cut and paste through the system clipboard. A click places the
 * caret and a drag selects. Changed follows every change the user makes. As a search box it
 * shows SearchText while it is empty and unfocused. Element 0 draws the box; the text, the
 * selection and the blinking caret are drawn in their own colours.
 */
using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNAExtras;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;

namespace XnaUtils
{
    public class EditBox : Control
    {
        /// <summary>
        /// A reader/writer lock for one guarded structure, usable in a using block.
        /// </summary>
        public class LockClass : WWLock
        {
        }

        public event EventHandler Changed;
        public event EventHandler Enter;
        /// <summary>
        /// MouseMove is raised when the pointer moves over the box with no drag under way,
        /// MouseLeave when the pointer leaves it, and MouseLeftClick after a left press inside the
        /// box has placed the caret.
        /// </summary>
        public event EventHandler MouseMove;
        public event EventHandler MouseLeave;
        public event EventHandler MouseLeftClick;

        /// <summary>
        /// The placeholder is stored as the real text, so Text returns it while it is shown, and a
        /// search box whose text is exactly this word is emptied when it gains the focus.
        /// </summary>
        const string SearchPlaceholder = "Search";
        /// <summary>
        /// Spacing is the horizontal inset of the text beyond the border. With the default border
        /// of 5, text starts 9 pixels in from the left and right edges and 5 pixels in from the top
        /// and bottom.
        /// </summary>
        const int Spacing = 4;
        string m_text = string.Empty;
        int m_caret = 0;
        /// <summary>
        /// The other end of the selection; equal to m_caret when nothing is selected.
        /// </summary>
        int m_selectStart = 0;
        /// <summary>
        /// The first character shown, moved so that the caret stays inside the box.
        /// </summary>
        int m_firstVisible = 0;
        int m_borderWidth = 5;
        Rectangle m_textRect;
        Color m_textColor = new Color(16, 16, 16, 255);
        Color m_selectedBackColor = new Color(40, 80, 160, 120);
        Color m_caretColor = new Color(0, 0, 0, 255);
        /// <summary>
        /// This is set by a left press inside the box and cleared on button up. While it is set,
        /// mouse moves only move the caret, so the selection runs from the press point.
        /// </summary>
        bool m_isMouseDrag = false;
        bool m_isSearchType = false;
        /// <summary>
        /// -1 means the system blink time has not been read yet. Render fetches it on the first
        /// frame drawn with the focus. m_lastBlink is an Environment.TickCount value in
        /// milliseconds.
        /// </summary>
        int m_blinkTime = -1;
        int m_lastBlink = 0;
        bool m_caretOn = true;

        public EditBox(Dialog parent)
            : base(parent)
        {
            controlType = ControlType.EditBox;
        }

        public string Text
        {
            get { return m_text; }
            // Setting Text goes through SetText, so the caret moves to the end, nothing is
            // selected and Changed is not raised.
            set { SetText(value, false); }
        }

        /// <summary>
        /// Puts the caret at the end; p_selectAll selects the whole text. Changed is not raised.
        /// </summary>
        public void SetText(string p_text, bool p_selectAll)
        {
            m_text = (p_text == null) ? string.Empty : p_text;
            // Scrolling restarts at the first character. Render moves it forward again if the
            // caret at the end would fall outside the box.
            m_firstVisible = 0;
            m_caret = m_text.Length;
            m_selectStart = p_selectAll ? 0 : m_caret;
        }

        public string GetTextCopy()
        {
            return string.Copy(m_text);
        }

        public void Clear()
        {
            SetText(string.Empty, false);
        }

        public bool IsSearchType
        {
            // This only changes what happens on focus in and out. The placeholder is first put in
            // when the box loses the focus while empty.
            set { m_isSearchType = value; }
        }

        /// <summary>
        /// The text a search box shows while it is empty and has no focus.
        /// </summary>
        public string SearchText
        {
            get { return SearchPlaceholder; }
        }

        public void SetBorderWidth(int p_width)
        {
            m_borderWidth = p_width;
            // The text rectangle depends on the border, so it is recomputed straight away.
            UpdateRectangles();
        }

        public void SetTextColor(Color p_color)
        {
            m_textColor = p_color;
        }

        protected override void UpdateRectangles()
        {
            base.UpdateRectangles();
            m_textRect = boundingBox;
            // A negative Inflate shrinks each side. A 100x30 box at (0,0) with border 5 gives
            // (9,5) with size 82x20, since 9 is taken from each side horizontally and 5
            // vertically.
            m_textRect.Inflate(-m_borderWidth - Spacing, -m_borderWidth);
        }

        // clipboard ----------------------------------------------------------------
        public bool IsEnableCutCopy()
        {
            return m_caret != m_selectStart;
        }

        public bool IsEnablePaste()
        {
            return Clipboard.ContainsText();
        }

        public void CopyToClipboard()
        {
            // The selection may run either way, so it starts at the smaller end. Caret 6 with
            // selectStart 2 copies the four characters at indices 2 to 5.
            if (m_caret != m_selectStart)
                Clipboard.SetText(m_text.Substring(Math.Min(m_caret, m_selectStart), Math.Abs(m_caret - m_selectStart)));
        }

        public void CutToClipboard()
        {
            // With nothing selected, cut does nothing and Changed is not raised.
            if (m_caret == m_selectStart)
                return;
            CopyToClipboard();
            DeleteSelection();
            RaiseEvent(Changed);
        }

        public void PasteFromClipboard()
        {
            // A paste replaces any selection. With nothing selected, DeleteSelection removes zero
            // characters and the text goes in at the caret.
            if (!Clipboard.ContainsText())
                return;
            DeleteSelection();
            InsertText(Clipboard.GetText());
            RaiseEvent(Changed);
        }

        // editing --------------------------------------------------------------------
        void RaiseEvent(EventHandler p_event)
        {
            // The event is null when nobody has subscribed.
            if (p_event != null)
                p_event(this, EventArgs.Empty);
        }

        void DeleteSelection()
        {
            // Both ends collapse to the smaller index. When the ends are equal, nothing is removed
            // and only the indices are kept.
            int first = Math.Min(m_caret, m_selectStart);
            m_text = m_text.Remove(first, Math.Abs(m_caret - m_selectStart));
            m_caret = m_selectStart = first;
        }

        void InsertText(string p_text)
        {
            // This expects the selection to be collapsed already, as every caller first calls
            // DeleteSelection. Afterwards the caret sits after the inserted text.
            m_text = m_text.Insert(m_caret, p_text);
            m_caret += p_text.Length;
            m_selectStart = m_caret;
        }

        BitmapFont Font
        {
            // The font comes from the slot of element 0, which is the same element that draws the
            // box.
            get { return parentDialog.GetFont(((Element)elementList[0]).FontIndex).Font; }
        }

        /// <summary>
        /// The caret position nearest to the client x coordinate p_x.
        /// </summary>
        int CaretFromX(int p_x)
        {
            // The walk starts at the first visible character and measures each character alone. It
            // returns the index of the first character whose middle lies right of p_x. With
            // 10-pixel characters and the text starting at x 9, p_x 22 passes character 0 (middle
            // 14) and stops at character 1 (middle 24), so it returns m_firstVisible + 1. A point
            // right of all the text gives the text length.
            BitmapFont font = Font;
            int x = m_textRect.X;
            for (int i = m_firstVisible; i < m_text.Length; i++)
            {
                int w = font.MeasureString(m_text.Substring(i, 1));
                if (p_x < x + w / 2)
                    return i;
                x += w;
            }
            return m_text.Length;
        }

        void ResetCaretBlink()
        {
            m_caretOn = true;
            // The caret is shown at once and its blink period starts over, so it stays visible
            // right after every key or click.
            m_lastBlink = Environment.TickCount;
        }

        public override bool CanHaveFocus
        {
            get { return IsVisible && IsEnabled; }
        }

        public override void OnFocusIn()
        {
            base.OnFocusIn();
            // A search box showing its placeholder is emptied before the user types.
            if (m_isSearchType && m_text == SearchPlaceholder)
                Clear();
            ResetCaretBlink();
        }

        public override void OnFocusOut()
        {
            base.OnFocusOut();
            // An emptied search box gets its placeholder back, with the caret at its end.
            if (m_isSearchType && m_text.Length == 0)
                SetText(SearchPlaceholder, false);
        }

        public override void OnMouseExit()
        {
            base.OnMouseExit();
            RaiseEvent(MouseLeave);
        }

        public override bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            if (!IsEnabled || !IsVisible)
                return false;

            // For a character message, wParam holds the character code.
            if (msg == NativeMethods.WindowMessage.Character)
            {
                char c = (char)wParam.ToInt32();
                switch (c)
                {
                    // With nothing selected, Backspace first selects the one character before the
                    // caret and then deletes it as a selection. At position 0 with nothing
                    // selected it changes nothing and raises no Changed.
                    case '\b':
                        if (m_caret == m_selectStart && m_caret > 0)
                            m_selectStart = m_caret - 1;
                        if (m_caret == m_selectStart)
                            break;
                        DeleteSelection();
                        RaiseEvent(Changed);
                        break;
                    // Ctrl with a letter arrives as a control character: Ctrl+A as 1, Ctrl+C as 3,
                    // Ctrl+V as 22 and Ctrl+X as 24.
                    case (char)1:   // Ctrl+A
                        m_selectStart = 0;
                        m_caret = m_text.Length;
                        break;
                    case (char)3:   // Ctrl+C
                        CopyToClipboard();
                        break;
                    case (char)22:  // Ctrl+V
                        PasteFromClipboard();
                        break;
                    case (char)24:  // Ctrl+X
                        CutToClipboard();
                        break;
                    // Return leaves the text as it is and only raises Enter.
                    case '\r':
                        RaiseEvent(Enter);
                        break;
                    default:
                        // Other control characters are left for other handlers.
                        if (c < ' ')
                            return false;
                        DeleteSelection();
                        InsertText(c.ToString());
                        RaiseEvent(Changed);
                        break;
                }
                ResetCaretBlink();
                return true;
            }

            // Beyond this point only key-down messages are handled. Other messages, such as
            // key-up, are not taken.
            if (msg != NativeMethods.WindowMessage.KeyDown)
                return false;
            Keys key = (Keys)wParam.ToInt32();
            switch (key)
            {
                // Left, Right, Home and End only move the caret. The check after the switch
                // decides whether the selection follows.
                case Keys.Left:
                    if (m_caret > 0)
                        m_caret--;
                    break;
                case Keys.Right:
                    if (m_caret < m_text.Length)
                        m_caret++;
                    break;
                case Keys.Home:
                    m_caret = 0;
                    break;
                case Keys.End:
                    m_caret = m_text.Length;
                    break;
                // Delete works like Backspace, but selects the character after the caret. It
                // returns before the Shift check, so a selection made this way is always removed.
                case Keys.Delete:
                    if (m_caret == m_selectStart && m_caret < m_text.Length)
                        m_selectStart = m_caret + 1;
                    if (m_caret != m_selectStart)
                    {
                        DeleteSelection();
                        RaiseEvent(Changed);
                    }
                    ResetCaretBlink();
                    return true;
                default:
                    // Backspace, Return, Ctrl+A/C/V/X and the keys that type are edited on their character
                    // message: their key-down is the box's too, so that no window command acts on it.
                    if ((System.Windows.Forms.Control.ModifierKeys & Keys.Control) != 0)
                        return key == Keys.A || key == Keys.C || key == Keys.V || key == Keys.X;
                    // Any other key, such as Tab, Escape, the up and down arrows or the function
                    // keys, gives false and is left to other handlers.
                    return key == Keys.Back || key == Keys.Return || key == Keys.Space || (Keys.D0 <= key && key <= Keys.Z)
                        || (Keys.NumPad0 <= key && key <= Keys.Divide) || (Keys.OemSemicolon <= key && key <= Keys.OemBackslash);
            }
            // Without Shift the selection collapses onto the new caret. With Shift, m_selectStart
            // stays as the anchor: from caret 3, two presses of Shift+Left give caret 1 and anchor
            // 3, which selects characters 1 and 2.
            if ((System.Windows.Forms.Control.ModifierKeys & Keys.Shift) == 0)
                m_selectStart = m_caret;
            ResetCaretBlink();
            return true;
        }

        public override bool HandleMouse(NativeMethods.WindowMessage msg, Point pt, IntPtr wParam, IntPtr lParam)
        {
            if (!IsEnabled || !IsVisible)
                return false;
            switch (msg)
            {
                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                    // Clicks outside the box are not taken, so other controls can have them.
                    if (!boundingBox.Contains(pt))
                        return false;
                    m_isMouseDrag = true;
                    // The focus is asked for before the caret is placed. A search box then clears
                    // its placeholder first, so the click lands in the empty text at position 0.
                    if (!hasFocus)
                        Dialog.RequestFocus(this);
                    // A double click is handled like a single click: it places the caret and
                    // selects nothing.
                    m_caret = m_selectStart = CaretFromX(pt.X);
                    ResetCaretBlink();
                    RaiseEvent(MouseLeftClick);
                    return true;
                case NativeMethods.WindowMessage.LeftButtonUp:
                    // Releasing the button returns false, so other controls still see it.
                    m_isMouseDrag = false;
                    return false;
                case NativeMethods.WindowMessage.MouseMove:
                    if (m_isMouseDrag)
                    {
                        // Only the caret follows the drag. The anchor stays where the button went
                        // down, so the selection grows or shrinks with the pointer.
                        m_caret = CaretFromX(pt.X);
                        return true;
                    }
                    if (boundingBox.Contains(pt))
                        RaiseEvent(MouseMove);
                    return false;
            }
            return false;
        }

        public override void Render(GraphicsDevice device, float elapsedTime)
        {
            if (!IsVisible)
                return;

            ControlState state = ControlState.Normal;
            if (!IsEnabled)
                state = ControlState.Disabled;
            else if (hasFocus)
                state = ControlState.Focus;
            Element e = (Element)elementList[0];
            e.TextureColor.Blend(state, elapsedTime);
            parentDialog.DrawSprite(e, boundingBox);

            // Scroll so that the caret is inside the text rectangle, then cut the text to it.
            // The text and its positions are read once: the window's thread may change them while this
            // thread renders.
            BitmapFont font = Font;
            string text = m_text;
            // The positions are clamped to the copied text. If the text was replaced by a shorter
            // one, for example length 3 with m_caret still 7, drawing uses 3.
            int caret = Math.Min(m_caret, text.Length), selectStart = Math.Min(m_selectStart, text.Length);
            // Scrolling never starts past the caret. When the caret moves left of the view, for
            // example to 4 while firstVisible is 10, the view jumps back to start at 4.
            int firstVisible = Math.Min(m_firstVisible, caret);
            // The first visible character moves right until the text up to the caret fits, which
            // keeps the caret's x inside the text rectangle.
            while (font.MeasureString(text.Substring(firstVisible, caret - firstVisible)) > m_textRect.Width)
                firstVisible++;
            // The scroll position is kept, so the next frame and CaretFromX start from it.
            m_firstVisible = firstVisible;
            int shown = text.Length - firstVisible;
            // Characters are dropped from the end until the visible text fits. An empty text or a
            // rectangle too narrow for any character leaves shown at 0.
            while (shown > 0 && font.MeasureString(text.Substring(firstVisible, shown)) > m_textRect.Width)
                shown--;

            int captionOffset = parentDialog.CaptionOffset;
            if (hasFocus && caret != selectStart)
            {
                // The selection is clipped to the visible characters. If none of it is visible,
                // first is not less than last and no highlight is drawn.
                int first = Math.Max(Math.Min(caret, selectStart), firstVisible);
                int last = Math.Min(Math.Max(caret, selectStart), firstVisible + shown);
                if (first < last)
                {
                    // The highlight starts after the visible text before the selection and is as
                    // wide as the selected text.
                    int x = m_textRect.X + font.MeasureString(text.Substring(firstVisible, first - firstVisible));
                    int w = font.MeasureString(text.Substring(first, last - first));
                    parentDialog.DrawSolidRectangle(new Rectangle(x, m_textRect.Y + captionOffset, w, m_textRect.Height), m_selectedBackColor, true);
                }
            }

            // Enabled text uses the box's own colour instead of the element's blended one.
            // Disabled text uses the element's colour for the disabled state.
            e.FontColor.Current = IsEnabled ? m_textColor : e.FontColor.States[(int)ControlState.Disabled];
            parentDialog.DrawString(text.Substring(firstVisible, shown), e, m_textRect);

            if (hasFocus)
            {
                if (m_blinkTime < 0)
                    m_blinkTime = SystemInformation.CaretBlinkTime;
                // The caret toggles once per system blink period. A period of 500 ms shows it for
                // half a second, then hides it for half a second.
                if (Environment.TickCount - m_lastBlink >= m_blinkTime)
                {
                    m_caretOn = !m_caretOn;
                    m_lastBlink = Environment.TickCount;
                }
                if (m_caretOn)
                {
                    // The caret is a 2-pixel bar drawn right after the visible text before the
                    // caret, as high as the text rectangle.
                    int x = m_textRect.X + font.MeasureString(text.Substring(firstVisible, caret - firstVisible));
                    parentDialog.DrawSolidRectangle(new Rectangle(x, m_textRect.Y + captionOffset, 2, m_textRect.Height), m_caretColor, true);
                }
            }
        }
    }
}
