/*
 * Where Dialog.DrawString and BitmapText.DrawText place a string inside its rectangle: one
 * horizontal and one vertical alignment combined. Left and top are zero, so a value without
 * a flag of one direction aligns that way; the other names are the combinations callers use.
 */
using System;

namespace XnaUtils
{
    [Flags]
    public enum DrawStringFormat
    {
        HAlignLeft = 0,
        HAlignCenter = 1,
        HAlignRight = 2,
        VAlignTop = 0,
        VAlignCenter = 4,
        VAlignBottom = 8,

        AlignLeftTop = HAlignLeft | VAlignTop,
        AlignCenterTop = HAlignCenter | VAlignTop,
        Left = HAlignLeft | VAlignCenter,
        LeftJustified = HAlignLeft | VAlignCenter,
        Center = HAlignCenter | VAlignCenter,
        Centered = HAlignCenter | VAlignCenter
    }
}
