/*
 * One list box entry, holding its text, attached data, screen rectangle, and selected, disabled,
 * pushed and marked flags.
 */
using System.Drawing;

namespace XnaUtils
{
    public struct ListBoxItem
    {
        public string ItemText;
        public object ItemData;
        public Rectangle ItemRect;
        public bool IsItemSelected;
        public bool IsDisabled;
        public bool IsPushed;
        public bool IsMarked;
    };
}
