/*
 * One combo box entry, holding its text, attached data, screen rectangle and visibility flag.
 */
using System.Drawing;

namespace XnaUtils
{
    public struct ComboBoxItem
    {
        public string ItemText;
        public object ItemData;
        public Rectangle ItemRect;
        public bool IsItemVisible;
    }
}
