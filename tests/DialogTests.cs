/*
 * Drives the XnaUtils dialogs without a window by feeding window messages straight into
 * Dialog.MessageProc. Mouse packs a client point into lParam, Click sends a left press and then a
 * release at one point, and Type sends one Character message per char. Each test builds a dialog
 * on a fresh framework, adds controls at known positions and sizes, then checks the controls'
 * state and the events they raise. In the edit box test, typed text only reaches the box after a
 * click has focused it, so Click must come before Type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using XnaUtils;
using Xunit;
using Button = XnaUtils.Button;
using ListBox = XnaUtils.ListBox;
using RadioButton = XnaUtils.RadioButton;
using Point = System.Drawing.Point;
using Msg = XnaUtils.NativeMethods.WindowMessage;

namespace Tests
{
    // The dialogs keep one keyboard focus for all of them, so these tests run one at a time.
    public class DialogTests
    {
        static DialogFrameWork Framework()
        {
            // Both constructor arguments are null; these tests only route messages through the
            // framework.
            return new DialogFrameWork(null, null);
        }

        // A mouse message as the window gets it: the window-client position packed in lParam.
        static bool Mouse(Dialog dialog, Msg msg, int x, int y)
        {
            // x and y each become a 16-bit half of one 32-bit value, the way window messages carry
            // a mouse point; the casts to short cut each coordinate to 16 bits.
            IntPtr lParam = (IntPtr)(int)NativeMethods.MakeUInt32((short)x, (short)y);
            return dialog.MessageProc(IntPtr.Zero, msg, IntPtr.Zero, lParam);
        }

        static bool Click(Dialog dialog, int x, int y)
        {
            bool down = Mouse(dialog, Msg.LeftButtonDown, x, y);
            // The press result is stored first, so the release is always sent; the result is true
            // only when the dialog handled both messages.
            return Mouse(dialog, Msg.LeftButtonUp, x, y) && down;
        }

        static void Type(Dialog dialog, string text)
        {
            // The char code goes in wParam, so control characters such as '\b', '\r' and the Ctrl
            // codes take the same path as letters.
            foreach (char c in text)
                dialog.MessageProc(IntPtr.Zero, Msg.Character, (IntPtr)c, IntPtr.Zero);
        }

        [Fact]
        public void ClickRoutedByMessageProcFiresIconButtonClick()
        {
            var dialog = new DockingDialog(Framework());
            // At (100, 50) the button's 10..50 square lies at 110..150 by 60..100 in window
            // coordinates, so (120, 70) is on it.
            dialog.SetLocation(100, 50);
            dialog.SetSize(200, 100);
            IconButton button = dialog.AddIconButton(1, "", 10, 10, 40, 40);
            int clicks = 0;
            button.Click += delegate { clicks++; };

            Assert.True(Click(dialog, 120, 70));
            Assert.Equal(1, clicks);

            // pressed on the button, released beside it: no click
            Mouse(dialog, Msg.LeftButtonDown, 120, 70);
            Mouse(dialog, Msg.LeftButtonUp, 180, 70);
            // beside the button in window coordinates that would be inside it without the dialog's offset
            Click(dialog, 30, 30);
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void EditBoxTakesTypedTextRaisesEnterAndMovesTextThroughTheClipboard()
        {
            var dialog = new Dialog(Framework());
            dialog.SetSize(300, 100);
            EditBox edit = dialog.AddEditBox(1, "", 10, 10, 200, 30);
            int changes = 0;
            string entered = null;
            edit.Changed += delegate { changes++; };
            edit.Enter += delegate (object sender, EventArgs e) { entered = ((EditBox)sender).Text; };

            Type(dialog, "hello");
            Assert.Equal("", edit.Text);           // no focus yet

            // (50, 20) is inside the edit box's 10..210 by 10..40, so this click gives it the
            // focus.
            Click(dialog, 50, 20);
            // The backspace removes the last 'o', '!' is added, and '\r' raises Enter instead of
            // adding a char, giving "hell!".
            Type(dialog, "hello\b!\r");
            Assert.Equal("hell!", edit.Text);
            Assert.Equal("hell!", entered);
            // Seven changes: five letters, the backspace and the '!' each raise Changed once, and
            // the '\r' raises none.
            Assert.Equal(7, changes);

            Type(dialog, "\u0001\u0003");           // Ctrl+A, Ctrl+C
            // This is the desktop's own clipboard, so the test overwrites and later clears
            // whatever it held.
            Assert.Equal("hell!", Clipboard.GetText());
            Type(dialog, "\u0018");                  // Ctrl+X
            // Ctrl+A selected all of the text, so the cut empties the box.
            Assert.Equal("", edit.Text);
            Assert.Equal("hell!", Clipboard.GetText());
            Type(dialog, "ab\u0016\u0016");          // Ctrl+V twice
            // After the cut the caret is at 0 in empty text, so "ab" and then two pastes give "ab"
            // + "hell!" + "hell!".
            Assert.Equal("abhell!hell!", edit.Text);

            Clipboard.Clear();
            // The count is reset so that the failed paste below can be shown to raise no Changed.
            changes = 0;
            Assert.False(edit.IsEnablePaste());
            Type(dialog, "\u0016");
            Assert.Equal("abhell!hell!", edit.Text);
            Assert.Equal(0, changes);
        }

        [Fact]
        public void CamberedListboxHighlightsSelectsAndPushesItems()
        {
            var dialog = new DockingDialog(Framework());
            dialog.SetSize(800, 600);
            CamberedListbox list = dialog.AddCamberedListbox(1, 0, 0, 150, 200);
            foreach (string text in new[] { "alpha", "beta", "gamma" })
                list.AddItem(text, null);
            list.BPushable = true;
            list.HideScrollbar = true;
            list.SetScrollbarWidth(0);
            list.ItemsPerPage = 3;
            int lineHeight = dialog.GetFont(0).Font.LineHeight;
            // Three rows plus 12 for the border, the 6 of which above the first row rowY adds.
            list.SetSize(150, 3 * lineHeight + 12);
            // a circle far below the rows: every row keeps the same distance from it
            list.CalculateIndentations(new Point(100, 5000), 50, 10, 2000, true);

            var highlighted = new List<int>();
            List<string> pushed = null;
            // The handler records the selected index at the moment HighLight is raised, so a move
            // over a row must already have selected it.
            list.HighLight += delegate { highlighted.Add(list.GetSelectedIndex(0)); };
            // Each Selection toggles the selected row's pushed state, so a second click on a
            // pushed row unpushes it; SelectionChanged then carries the texts of the rows still
            // pushed.
            list.Selection += delegate { list.ToggleItemPushed(list.GetSelectedIndex(0)); };
            list.SelectionChanged += delegate (object sender, ListBox.PushEventArgs e) { pushed = e.m_list; };

            // 3 pixels past ButtonX puts the pointer inside the rows horizontally.
            int x = list.ButtonX + 3;
            int rowY = 6 + lineHeight / 2;         // first row, under the border
            Mouse(dialog, Msg.MouseMove, x, rowY + 2 * lineHeight);
            // The move over the third row raised HighLight once, with index 2 already selected.
            Assert.Equal(new[] { 2 }, highlighted);

            Assert.True(Click(dialog, x, rowY + lineHeight));
            Assert.Equal(1, list.GetSelectedIndex(0));
            Assert.True(list.IsItemPushed(1));
            Assert.Equal(new[] { "beta" }, pushed);

            Click(dialog, x, rowY);
            // The list is in row order, not push order: beta was pushed first, yet alpha comes
            // before it.
            Assert.Equal(new[] { "alpha", "beta" }, pushed);
            // A second click on beta unpushes it, leaving only alpha.
            Click(dialog, x, rowY + lineHeight);
            Assert.Equal(new[] { "alpha" }, pushed);
            Assert.Equal(0, list.GetFirstPushedIndex());

            // beside the rows nothing is hit
            Assert.False(Click(dialog, x + 300, rowY));
            // Unpushing every row returns true here, and afterwards GetFirstPushedIndex gives -1
            // for no pushed row.
            Assert.True(list.ToggleAllItemPushed(false));
            Assert.Equal(-1, list.GetFirstPushedIndex());
        }

        // The rows' indents follow the arc beside the rows on the page: after new texts reset a
        // scroll that went past the last full page, those of the first page.
        [Fact]
        public void CamberedListboxIndentsTheFirstPageWhenNewTextsResetTheScroll()
        {
            var dialog = new DockingDialog(Framework());
            dialog.SetSize(800, 600);
            CamberedListbox list = dialog.AddCamberedListbox(1, 0, 0, 150, 200);
            for (int i = 0; i < 10; i++)
                list.AddItem("item " + i, null);
            list.HideScrollbar = true;
            list.SetScrollbarWidth(0);
            list.ItemsPerPage = 5;
            int lineHeight = dialog.GetFont(0).Font.LineHeight;
            list.SetSize(150, 3 * lineHeight + 12);   // room for three of the page's five rows
            var centre = new Point(100, 2 * lineHeight);
            // The indents are read from the private field and copied, so a later recalculation
            // cannot change the snapshot taken here.
            Func<List<int>> indents = () => new List<int>((List<int>)typeof(CamberedListbox).GetField("m_indents", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list));
            // The arc's centre is two rows down the list and its radius is five rows.
            list.CalculateIndentations(centre, 5 * lineHeight, 10, 2000, true);
            List<int> firstPage = indents();

            // the scroll bar pages by the rows there is room for, down to the last three
            var bar = (XnaUtils.ScrollBar)typeof(ListBox).GetField("scrollbarControl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
            // Ten items with room for three rows: the pages go from 0 to 3, then to 6, then to 7
            // rather than 9, since 7 leaves the last three rows on view.
            for (int i = 0; i < 3; i++)
                list.PageUpDown(true);
            Assert.Equal(7, bar.TrackPosition);

            // Recalculating with the same texts puts the track back at 0 and gives the same
            // indents as the first page.
            list.CalculateIndentations(centre, 5 * lineHeight, 10, 2000, true);
            Assert.Equal(0, bar.TrackPosition);
            Assert.Equal(firstPage, indents());
        }

        [Fact]
        public void RadioGroupKeepsOneChecked()
        {
            var dialog = new Dialog(Framework());
            dialog.SetSize(300, 200);
            // one, two and three share group 1; other is alone in group 2, so clicks in group 1
            // leave it checked.
            RadioButton one = dialog.AddRadioButton(1, 1, "one", 10, 10, 100, 20, true);
            RadioButton two = dialog.AddRadioButton(2, 1, "two", 10, 40, 100, 20, false);
            RadioButton three = dialog.AddRadioButton(3, 1, "three", 10, 70, 100, 20, false);
            RadioButton other = dialog.AddRadioButton(4, 2, "other", 150, 10, 100, 20, true);
            var changed = new List<int>();
            foreach (RadioButton r in new[] { one, two, three, other })
                r.Changed += delegate (object sender, EventArgs e) { changed.Add(((RadioButton)sender).ID); };

            // (20, 45) lies on two, whose box spans 10..110 by 40..60.
            Click(dialog, 20, 45);
            Assert.Equal(new[] { false, true, false, true }, new[] { one.IsChecked, two.IsChecked, three.IsChecked, other.IsChecked });
            Click(dialog, 20, 45);                   // a checked one stays checked
            Click(dialog, 20, 75);
            Assert.Equal(new[] { false, false, true, true }, new[] { one.IsChecked, two.IsChecked, three.IsChecked, other.IsChecked });
            // Only the clicked button raises Changed, also when it was already checked: two's two
            // clicks give 2, 2 and three's click gives 3; buttons losing their check raise
            // nothing.
            Assert.Equal(new[] { 2, 2, 3 }, changed);
        }

        [Fact]
        public void SliderReportsTheValueTheMouseSets()
        {
            var dialog = new Dialog(Framework());
            dialog.SetSize(300, 100);
            Slider slider = dialog.AddSlider(1, 0, 0, 200, 20);
            // With range 0..100 on a 200-pixel track and the value at 50, the button sits at the
            // middle, x = 100.
            slider.SetRange(0, 100);
            slider.Value = 50;
            var values = new List<int>();
            slider.ValueChanged += delegate { values.Add(slider.Value); };

            Click(dialog, 150, 10);                  // on the track
            // 150 of the 200 pixels is three quarters of 0..100, so 75.
            Assert.Equal(75, slider.Value);
            // After the first click the button has moved to x = 150, so this press lands on it and
            // starts a drag.
            Mouse(dialog, Msg.LeftButtonDown, 150, 10);   // on the button, dragged
            Mouse(dialog, Msg.MouseMove, 50, 10);
            Mouse(dialog, Msg.LeftButtonUp, 50, 10);
            Mouse(dialog, Msg.MouseMove, 190, 10);   // not pressed: no change
            // One entry per value set, 75 and then 25, and none for the move made without a press.
            Assert.Equal(new[] { 75, 25 }, values);
        }
    }
}
