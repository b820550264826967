/*
 * Converts colours between System.Drawing and XNA forms, maps float channels in the range 0 to 1
 * onto bytes, rounds floats to ints and converts rectangles.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Color = System.Drawing.Color;
using XnaColor = Microsoft.Xna.Framework.Color;

namespace XnaUtils
{
    public static class Tools
    {
        public static int Round(float p_f)
        {
            // Math.Round sends halves to the nearest even number, so 2.5 gives 2 and 3.5 gives 4.
            return (int)(Math.Round(p_f) + 0.0001);
        }

        private static int To255(float p_f)
        {
            // An input of 0.5 becomes 127.5, which rounds to the even 128.
            float converted = p_f * 255.0f;
            return Round(converted);
        }

        public static XnaColor CreateColorValue()
        {                                      
            // The default XNA colour has all four channels at zero, which is transparent black.
            return new XnaColor();
        }

        public static XnaColor CreateColorValue(float p_r, float p_g, float p_b, float p_a)
        {
            // Channels outside 0 to 1 wrap in the byte cast: 1.2 gives 306, which is stored as 50.
            byte r = (byte)To255(p_r);
            byte g = (byte)To255(p_g);
            byte b = (byte)To255(p_b);
            byte a = (byte)To255(p_a);

            return new XnaColor(r, g, b, a);
        }

        public static XnaColor ConvertToXnaColor(int p_color)
        {
            // p_color is read as 0xAARRGGBB.
            Color converted = Color.FromArgb(p_color);
            return new XnaColor( converted.R, converted.G, converted.B,converted.A);
        }

        public static int ColorValueToArgb(XnaColor p_color)
        {
            return Color.FromArgb(p_color.A,p_color.R,p_color.G,p_color.B).ToArgb();
        }
        public static uint ColorValueToUint(XnaColor p_color)
        {
            Color c = Color.FromArgb(p_color.A,p_color.R,p_color.G,p_color.B);
            int v= c.ToArgb();
            // The signed ARGB int is reinterpreted bit for bit, so opaque red gives 0xFFFF0000.
            return (uint)v;
        }

        public static Microsoft.Xna.Framework.Rectangle ConvertRectangle(System.Drawing.Rectangle p_rect)
        {
            return new Microsoft.Xna.Framework.Rectangle(p_rect.X, p_rect.Y, p_rect.Width, p_rect.Height);
        }
    }
}
