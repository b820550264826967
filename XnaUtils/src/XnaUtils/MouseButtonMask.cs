/*
 * Mouse button and wheel bits, one bit each, that combine with bitwise OR.
 */
using System;

namespace XnaUtils
{
    [Flags]
        public enum MouseButtonMask : byte
        {
            None = 0x00,
            Left = 0x01,
            Middle = 0x02,
            Right = 0x04,
            Wheel = 0x08,
        };
}
