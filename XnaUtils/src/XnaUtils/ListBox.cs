/*
 * A list of text items, one line each, under a border and beside an optional scroll bar. In
 * single selection the item under the mouse becomes the selected one (HighLight is raised; a move
 * over an item stops at the list), and a
 * click selects it and raises Selection, or DoubleClick for a double click; with BPushable the
 * Selection comes when the press is released on the same item, and ToggleItemPushed turns items
 * on and off, raising SelectionChanged with the texts of the pushed ones. In multiselection a
 * click toggles an item and a drag gives the items it crosses the state of the first. The wheel
 * scrolls line by line. Element 0 draws the box and the rows, element 1 the highlighted rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNAExtras;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;

namespace XnaUtils
{
    /// <summary>
    /// Shows text items as rows in a box and turns mouse, wheel and keyboard messages into
    /// selection, highlight and push events. Items are held as ListBoxItem values in itemList, and
    /// every change reads an item, alters it and writes it back. The embedded ScrollBar holds the
    /// top visible item as its TrackPosition. AddItem, RemoveAt and Clear keep its range equal to
    /// the item count, and its page size comes from the text rectangle and the font's line height.
    /// OnInitialize must run before rows can be laid out or hit-tested, because textHeight stays 0
    /// until then. Mouse messages go to the scroll bar first, and the rows get whatever it leaves.
    /// </summary>
    public class ListBox : Control
    {
        /// <summary>
        /// Carries the texts of the pushed items, in list order, to SelectionChanged handlers.
        /// </summary>
        public class PushEventArgs : EventArgs
        {
            public List<string> m_list;

            public PushEventArgs(List<string> p_list)
            {
                m_list = p_list;
            }
        }

        public delegate void PushEventHandler(object sender, PushEventArgs e);

        public event EventHandler Selection;
        public event EventHandler DoubleClick;
        public event EventHandler HighLight;
        public event PushEventHandler SelectionChanged;

        /// <summary>
        /// Border insets the box (less the scroll bar) on every side to give selectionRect; Margin
        /// narrows that further, left and right only, to give textRect.
        /// </summary>
        const int Border = 6;
        const int Margin = 5;
        /// <summary>
        /// Width the borders and margins take beside the text: a list this much wider than its
        /// longest text (without a scroll bar) shows it whole.
        /// </summary>
        public static int Gaps = 2 * (Border + Margin);

        /// <summary>
        /// Laid out, drawn and fed mouse messages by the list; its TrackPosition is the index of
        /// the top visible row.
        /// </summary>
        protected ScrollBar scrollbarControl;
        /// <summary>
        /// Boxed ListBoxItem values; change one by unboxing, changing and storing it back.
        /// </summary>
        protected ArrayList itemList = new ArrayList();
        protected int m_itemsPerPage = 0;
        /// <summary>
        /// Both are derived in UpdateRectangles. Highlight backgrounds fill selectionRect, while
        /// text is drawn and hit-tested in textRect.
        /// </summary>
        protected Rectangle textRect;
        protected Rectangle selectionRect;
        /// <summary>
        /// Set once the first frame with items has fixed the scroll bar's page size.
        /// </summary>
        protected bool isScrollBarInit = false;
        /// <summary>
        /// Line height of element 0's font, read in OnInitialize. While it is zero,
        /// UpdateRectangles skips the page size and IndexFromPoint finds no row.
        /// </summary>
        protected int textHeight = 0;
        /// <summary>
        /// In single selection this is the selected or hovered row. In multiselection it is the row
        /// a drag currently ends on, and selectedStarted is the row where the press began.
        /// </summary>
        protected int selectedIndex = -1;
        protected int selectedStarted = 0;
        protected ListBoxStyle style = ListBoxStyle.SingleSelection;
        protected bool isDragging = false;
        protected bool m_transparent = false;
        /// <summary>
        /// Row backgrounds: highlight for a row that is only selected, select for one that is only
        /// pushed, and combine for one that is both.
        /// </summary>
        protected Color m_highlightColor = new Color(255, 255, 255, 48);
        protected Color m_selectColor = new Color(60, 110, 220, 150);
        protected Color m_combineColor = new Color(100, 150, 255, 190);
        protected DrawTextStyle m_drawTextStyle = DrawTextStyle.NoShadow;

        int m_scrollbarWidth = 16;
        bool m_bPushable = false;
        bool m_bNarrowWidth = false;
        bool m_canHaveContextMenu = false;
        /// <summary>
        /// Row a press landed on in push mode, or -1; Selection fires only if the release lands on
        /// the same row.
        /// </summary>
        int m_pressedIndex = -1;

        public ListBox(Dialog parent)
            : base(parent)
        {
            controlType = ControlType.ListBox;
            // The scroll bar shares the list's dialog but is only initialized along with the list,
            // in OnInitialize.
            scrollbarControl = new ScrollBar(parent);
        }

        protected internal override void OnInitialize()
        {
            parentDialog.InitializeControl(scrollbarControl);
            // textHeight is read before UpdateRectangles so that the page size is computed from it
            // rather than skipped.
            textHeight = parentDialog.GetFont(((Element)elementList[0]).FontIndex).Font.LineHeight;
            UpdateRectangles();
        }

        protected override void UpdateRectangles()
        {
            // Example: a 200 by 150 box with a 16-pixel scroll bar gives selectionRect 172 by 138
            // and textRect 162 by 138. With 16-pixel lines, the page size is 138 / 16 = 8 rows.
            // The scroll bar spans the box's full height at its right edge.
            base.UpdateRectangles();
            selectionRect = boundingBox;
            selectionRect.Width -= m_scrollbarWidth;
            selectionRect.Inflate(-Border, -Border);
            textRect = selectionRect;
            textRect.Inflate(-Margin, 0);
            scrollbarControl.SetLocation(boundingBox.Right - m_scrollbarWidth, boundingBox.Top);
            scrollbarControl.SetSize(m_scrollbarWidth, boundingBox.Height);
            if (textHeight > 0)
                scrollbarControl.PageSize = textRect.Height / textHeight;
        }

        // items ----------------------------------------------------------------
        public ListBoxItem this[int p_index]
        {
            // An index outside the list makes ArrayList throw.
            get { return (ListBoxItem)itemList[p_index]; }
        }

        public int NumberItems
        {
            get { return itemList.Count; }
        }

        public void AddItem(string p_text, object p_data)
        {
            ListBoxItem item = new ListBoxItem();
            item.ItemText = p_text;
            item.ItemData = p_data;
            // ItemsLock may be null; a using block over null just skips disposal.
            using (ItemsLock)
                itemList.Add(item);
            // Widening the range lets the scroll bar reach the new item; SetTrackRange also
            // re-clamps the position.
            scrollbarControl.SetTrackRange(0, itemList.Count);
        }

        public void RemoveAt(int p_index)
        {
            using (ItemsLock)
                itemList.RemoveAt(p_index);
            // Keeps the selection within the shortened list, or -1 once it is empty.
            if (selectedIndex >= itemList.Count)
                selectedIndex = itemList.Count - 1;
            scrollbarControl.SetTrackRange(0, itemList.Count);
        }

        /// <summary>
        /// Held while items are added or removed, as the items may be changed on another thread
        /// than the one drawing them; none here.
        /// </summary>
        protected virtual IDisposable ItemsLock { get { return null; } }

        public void Clear()
        {
            using (ItemsLock)
                itemList.Clear();
            // Also empties the scroll range, which puts the position back at 0.
            selectedIndex = -1;
            scrollbarControl.SetTrackRange(0, 0);
        }

        public ListBoxItem GetItem(int p_index)
        {
            return this[p_index];
        }

        public int TextToIndex(string p_text)
        {
            // The match is exact and case-sensitive, and the first matching item wins.
            for (int i = 0; i < itemList.Count; i++)
                if (this[i].ItemText == p_text)
                    return i;
            return -1;
        }

        public List<string> ItemTextsToList()
        {
            List<string> texts = new List<string>();
            foreach (ListBoxItem item in itemList)
                texts.Add(item.ItemText);
            return texts;
        }

        public void EnableItem(int p_index, bool p_enable)
        {
            ListBoxItem item = this[p_index];
            item.IsDisabled = !p_enable;
            // The indexer gives a copy of the item; writing it back is what changes the list.
            itemList[p_index] = item;
        }

        /// <summary>
        /// A marked item is drawn with a shadow whatever the list's text style.
        /// </summary>
        public void MarkItem(int p_index, bool p_mark)
        {
            ListBoxItem item = this[p_index];
            item.IsMarked = p_mark;
            itemList[p_index] = item;
        }

        // selection --------------------------------------------------------------
        public ListBoxStyle Style
        {
            get { return style; }
            set { style = value; }
        }

        /// <summary>
        /// The selected item in single selection (-1 for none); in multiselection the first
        /// selected item from p_start on.
        /// </summary>
        public int GetSelectedIndex(int p_start)
        {
            // Single selection ignores p_start. A negative p_start counts from 0, and passing the
            // last found index plus one walks through all selected items.
            if (style == ListBoxStyle.SingleSelection)
                return selectedIndex;
            for (int i = Math.Max(0, p_start); i < itemList.Count; i++)
                if (this[i].IsItemSelected)
                    return i;
            return -1;
        }

        /// <summary>
        /// An empty item when nothing is selected.
        /// </summary>
        public ListBoxItem GetSelectedItem()
        {
            int index = GetSelectedIndex(0);
            return index < 0 ? new ListBoxItem() : this[index];
        }

        /// <summary>
        /// Selects the item from code; p_fromInput also raises Selection.
        /// </summary>
        public void SelectItem(int p_index, bool p_fromInput)
        {
            // Multiselection adds this item without clearing others; SelectItem never unselects.
            if (style == ListBoxStyle.SingleSelection)
                selectedIndex = p_index;
            else
            {
                ListBoxItem item = this[p_index];
                item.IsItemSelected = true;
                itemList[p_index] = item;
            }
            if (p_fromInput)
                RaiseEvent(Selection);
        }

        public void ClearSelection()
        {
            // Clears both kinds of selection; pushed states stay as they are.
            selectedIndex = -1;
            for (int i = 0; i < itemList.Count; i++)
            {
                ListBoxItem item = this[i];
                item.IsItemSelected = false;
                itemList[i] = item;
            }
        }

        // push mode -----------------------------------------------------------------
        public bool BPushable
        {
            set { m_bPushable = value; }
        }

        public void ToggleItemPushed(int p_index)
        {
            ListBoxItem item = this[p_index];
            item.IsPushed = !item.IsPushed;
            itemList[p_index] = item;
            // Always raises the event, since a toggle always changes the item.
            RaiseSelectionChanged();
        }

        void RaiseSelectionChanged()
        {
            // The list of pushed texts is built only when a handler is attached.
            if (SelectionChanged != null)
            {
                List<string> pushed = new List<string>();
                foreach (ListBoxItem i in itemList)
                    if (i.IsPushed)
                        pushed.Add(i.ItemText);
                SelectionChanged(this, new PushEventArgs(pushed));
            }
        }

        /// <summary>
        /// Pushes or releases every item, raising SelectionChanged if any item changed, and tells
        /// whether any did.
        /// </summary>
        public bool ToggleAllItemPushed(bool p_push)
        {
            bool changed = false;
            for (int i = 0; i < itemList.Count; i++)
            {
                ListBoxItem item = this[i];
                // Items already in the wanted state are skipped, so the event fires only on a real
                // change.
                if (item.IsPushed == p_push)
                    continue;
                item.IsPushed = p_push;
                itemList[i] = item;
                changed = true;
            }
            if (changed)
                RaiseSelectionChanged();
            return changed;
        }

        public bool IsItemPushed(int p_index)
        {
            return this[p_index].IsPushed;
        }

        public int GetFirstPushedIndex()
        {
            for (int i = 0; i < itemList.Count; i++)
                if (this[i].IsPushed)
                    return i;
            return -1;
        }

        // appearance ------------------------------------------------------------------
        public bool HideScrollbar
        {
            // Hiding the scroll bar still leaves its width reserved, since UpdateRectangles
            // subtracts m_scrollbarWidth either way.
            get { return !scrollbarControl.IsVisible; }
            set { scrollbarControl.IsVisible = !value; }
        }

        public void SetScrollbarWidth(int p_width)
        {
            m_scrollbarWidth = p_width;
            UpdateRectangles();
        }

        public bool Transparent
        {
            set { m_transparent = value; }
        }

        public DrawTextStyle DrawTextStyle
        {
            set { m_drawTextStyle = value; }
        }

        /// <summary>
        /// When set, texts longer than the rows are shortened to fit.
        /// </summary>
        public bool BNarrowWidth
        {
            get { return m_bNarrowWidth; }
            set { m_bNarrowWidth = value; }
        }

        /// <summary>
        /// When false, right-button messages over the list stop at it; when true they go on, so
        /// the window's context menu can open.
        /// </summary>
        public bool CanHaveContextMenu
        {
            set { m_canHaveContextMenu = value; }
        }

        // paging ---------------------------------------------------------------------
        public int ItemsPerPage
        {
            set
            {
                // Replaces the page size derived from the font. A later UpdateRectangles with a
                // known textHeight derives it again.
                m_itemsPerPage = value;
                scrollbarControl.PageSize = value;
            }
        }

        public virtual void PageUpDown(bool p_down)
        {
            // Scroll clamps, so paging past either end stops at the first or last full page.
            scrollbarControl.Scroll(p_down ? scrollbarControl.PageSize : -scrollbarControl.PageSize);
        }

        public virtual void LineUpDown(bool p_down)
        {
            scrollbarControl.Scroll(p_down ? 1 : -1);
        }

        public bool IsPageUpEnable()
        {
            return scrollbarControl.TrackPosition > 0;
        }

        public bool IsPageDownEnable()
        {
            // Example: with 20 items, page 5 and position 15, items 15 to 19 are shown, so this is
            // false.
            return scrollbarControl.TrackPosition + scrollbarControl.PageSize < itemList.Count;
        }

        // input -----------------------------------------------------------------------
        public override bool CanHaveFocus
        {
            get { return IsVisible && IsEnabled; }
        }

        void RaiseEvent(EventHandler p_event)
        {
            if (p_event != null)
                p_event(this, EventArgs.Empty);
        }

        /// <summary>
        /// The item on the row under pt, or -1 outside the rows.
        /// </summary>
        int IndexFromPoint(Point pt)
        {
            // Example: textRect.Top 30, textHeight 16 and TrackPosition 4 put a point at Y 70 on
            // row (70 - 30) / 16 = 2, which is item 6. Points in the margins above or below the
            // rows, or past the last item, give -1.
            if (textHeight <= 0 || !ContainsPoint(pt) || pt.Y < textRect.Top || pt.Y >= textRect.Bottom)
                return -1;
            int index = scrollbarControl.TrackPosition + (pt.Y - textRect.Top) / textHeight;
            return index < itemList.Count ? index : -1;
        }

        public override bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            // Keys act only on key down and only in single selection; multiselection lists leave
            // them unhandled.
            if (!IsEnabled || !IsVisible || msg != NativeMethods.WindowMessage.KeyDown || style != ListBoxStyle.SingleSelection)
                return false;
            switch ((Keys)wParam.ToInt32())
            {
                case Keys.Up:
                    // With nothing selected, Up does nothing and Down selects item 0. The key is
                    // consumed even at either end, and the scroll position does not follow the
                    // selection.
                    if (selectedIndex > 0)
                    {
                        selectedIndex--;
                        RaiseEvent(HighLight);
                    }
                    return true;
                case Keys.Down:
                    if (selectedIndex < itemList.Count - 1)
                    {
                        selectedIndex++;
                        RaiseEvent(HighLight);
                    }
                    return true;
                case Keys.Return:
                    if (selectedIndex >= 0)
                        RaiseEvent(Selection);
                    return true;
            }
            return false;
        }

        public override bool HandleMouse(NativeMethods.WindowMessage msg, Point pt, IntPtr wParam, IntPtr lParam)
        {
            if (!IsEnabled || !IsVisible)
                return false;
            // The scroll bar sees each message first. Clicks on its arrows, track or thumb never
            // reach the rows, and a thumb drag goes on wherever the pointer moves.
            if (scrollbarControl.IsVisible && scrollbarControl.HandleMouse(msg, pt, wParam, lParam))
                return true;

            int index = IndexFromPoint(pt);
            switch (msg)
            {
                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                    // Returning false over empty space or a disabled item leaves the click
                    // unhandled.
                    if (index < 0 || this[index].IsDisabled)
                        return false;
                    if (!hasFocus)
                        Dialog.RequestFocus(this);
                    // Both fields mark the pressed row; a later drag moves only selectedIndex.
                    selectedIndex = index;
                    selectedStarted = index;
                    isDragging = true;
                    // In multiselection a press toggles the item, and on release the drag copies
                    // this new state.
                    if (style == ListBoxStyle.Multiselection)
                    {
                        ListBoxItem item = this[index];
                        item.IsItemSelected = !item.IsItemSelected;
                        itemList[index] = item;
                    }
                    // A double click raises only DoubleClick; in push mode Selection waits for the
                    // release.
                    if (msg == NativeMethods.WindowMessage.LeftButtonDoubleClick)
                        RaiseEvent(DoubleClick);
                    else if (m_bPushable)
                        m_pressedIndex = index;
                    else
                        RaiseEvent(Selection);
                    return true;
                case NativeMethods.WindowMessage.LeftButtonUp:
                    if (!isDragging)
                        return false;
                    isDragging = false;
                    // Example: press on row 2 and release over row 5 gives step 1, so rows 3, 4
                    // and 5 take row 2's state. Dragging from 5 up to 2 uses step -1 and sets rows
                    // 4, 3 and 2.
                    if (style == ListBoxStyle.Multiselection && selectedIndex != selectedStarted)
                    {
                        bool selected = this[selectedStarted].IsItemSelected;
                        int step = selectedIndex > selectedStarted ? 1 : -1;
                        for (int i = selectedStarted + step; i != selectedIndex + step; i += step)
                        {
                            ListBoxItem item = this[i];
                            item.IsItemSelected = selected;
                            itemList[i] = item;
                        }
                    }
                    // index is the row under the release. m_pressedIndex is cleared whether or not
                    // Selection fired, and push states change only through ToggleItemPushed.
                    if (m_bPushable && index >= 0 && index == m_pressedIndex)
                    {
                        selectedIndex = index;
                        RaiseEvent(Selection);
                    }
                    m_pressedIndex = -1;
                    return true;
                case NativeMethods.WindowMessage.MouseMove:
                    if (isDragging)
                    {
                        // During a drag the move is consumed even outside the rows, and
                        // selectedIndex keeps the last row the pointer crossed.
                        if (index >= 0)
                            selectedIndex = index;
                        return true;
                    }
                    // In single selection, hovering selects the row under the pointer; disabled
                    // rows are passed over.
                    if (index >= 0 && index != selectedIndex && style == ListBoxStyle.SingleSelection && !this[index].IsDisabled)
                    {
                        selectedIndex = index;
                        RaiseEvent(HighLight);
                    }
                    // A move over a row is consumed, so it goes no further than the list.
                    return index >= 0;
                case NativeMethods.WindowMessage.MouseWheel:
                    if (!ContainsPoint(pt))
                        return false;
                    int notches = WheelNotches(wParam);
                    // Scrolls one line per notch; a negative count scrolls down.
                    for (int i = 0; i < Math.Abs(notches); i++)
                        LineUpDown(notches < 0);
                    return true;
                case NativeMethods.WindowMessage.RightButtonDown:
                case NativeMethods.WindowMessage.RightButtonUp:
                    // Right-button messages inside the list are swallowed unless
                    // CanHaveContextMenu was set.
                    return ContainsPoint(pt) && !m_canHaveContextMenu;
            }
            return false;
        }

        public override void Render(GraphicsDevice device, float elapsedTime)
        {
            if (!IsVisible)
                return;

            Element element = (Element)elementList[0];
            Element selectedElement = (Element)elementList[1];
            // Both elements are blended toward their Normal colours each frame, whether or not the
            // list is enabled.
            element.TextureColor.Blend(ControlState.Normal, elapsedTime);
            element.FontColor.Blend(ControlState.Normal, elapsedTime);
            selectedElement.TextureColor.Blend(ControlState.Normal, elapsedTime);
            selectedElement.FontColor.Blend(ControlState.Normal, elapsedTime);

            // A transparent list draws its rows without the box sprite.
            if (!m_transparent)
                parentDialog.DrawSprite(element, boundingBox);

            if (itemList.Count > 0)
            {
                // The page size is fixed here once, on the first frame with items. If textHeight
                // is 0, it falls back to the text rectangle's height in pixels.
                if (!isScrollBarInit)
                {
                    scrollbarControl.PageSize = textHeight > 0 ? textRect.Height / textHeight : textRect.Height;
                    isScrollBarInit = true;
                }

                BitmapFont font = parentDialog.GetFont(element.FontIndex).Font;
                Rectangle row = new Rectangle(textRect.X, textRect.Y, textRect.Width, textHeight);
                // Rows start at TrackPosition and stop before a row would cross textRect's bottom,
                // so a row that only partly fits is not drawn.
                for (int i = scrollbarControl.TrackPosition; i < itemList.Count && row.Bottom <= textRect.Bottom; i++)
                {
                    ListBoxItem item = this[i];
                    bool selected = (style == ListBoxStyle.SingleSelection) ? selectedIndex == i : item.IsItemSelected;
                    bool lit = selected;
                    Color backColor = m_highlightColor;
                    // A row is lit when it is selected or pushed. The background is highlight when
                    // only selected, select when only pushed, and combine when both.
                    if (item.IsPushed)
                    {
                        lit = true;
                        backColor = selected ? m_combineColor : m_selectColor;
                    }
                    if (lit)
                    {
                        // The background spans selectionRect, wider than the text by Margin on
                        // each side, and only it adds the dialog's CaptionOffset to its Y.
                        Rectangle back = new Rectangle(selectionRect.X, row.Y + parentDialog.CaptionOffset, selectionRect.Width, row.Height);
                        parentDialog.DrawSolidRectangle(back, backColor, true);
                    }

                    Element rowElement = lit ? selectedElement : element;
                    if (item.IsDisabled)
                    {
                        // The disabled colour is blended into the element Clone returns, not into
                        // the list's own element.
                        rowElement = rowElement.Clone();
                        rowElement.FontColor.Blend(ControlState.Disabled, elapsedTime);
                    }
                    // With BNarrowWidth, TextNormalize fits the text to the row width. A marked
                    // item is drawn with Shadow whatever the list's style.
                    string text = m_bNarrowWidth ? parentDialog.TextNormalize(item.ItemText, textRect.Width, font) : item.ItemText;
                    parentDialog.DrawString(text, rowElement, row, item.IsMarked ? DrawTextStyle.Shadow : m_drawTextStyle);
                    row.Offset(0, textHeight);
                }
            }

            // The scroll bar is drawn last, over the box.
            scrollbarControl.Render(device, elapsedTime);
        }
    }
}
