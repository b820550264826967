/*
 * Renders a string once, at construction, into a texture sized to the measured text, and later
 * draws that texture with SpriteBatch. The constructor sizes both the texture and a CPU pixel
 * buffer, draws the string into them, and with glow enabled uploads the result of a per-pixel pass
 * instead. That pass reads the buffer through a bounds-checked accessor. Drawing only positions or
 * tints the prebuilt texture, so the text, font and color are fixed once constructed. A static
 * constructor separately fills a normalized 5x5 coefficient table.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.Drawing;
using XNAExtras;

namespace XnaUtils
{
    public class BitmapText
    {
        public BitmapText(string p_text, BitmapFont p_bitmapFont, Microsoft.Xna.Framework.Color p_color, bool p_hasOuterGlow)
        {
            m_bitmapFont = p_bitmapFont;
            m_text = p_text;
            m_color = p_color;
            m_hasOuterGlow = p_hasOuterGlow;

            // With glow, 4 extra columns are added: the text is drawn 2 pixels in, leaving 2 spare
            // columns on each side for a glow that reaches 2 columns sideways.
            if (m_hasOuterGlow)
            {
                m_width = m_bitmapFont.MeasureString("{0}", m_text) + 2 + 2;
            }
            else
            {
                m_width = m_bitmapFont.MeasureString("{0}", m_text) + 2;
            }
            // Height is the font line height plus 2 rows in both modes.
            m_height = p_bitmapFont.LineHeight + 2;
            m_texture2D = new Texture2D(p_bitmapFont.GraphicsDevice, m_width, m_height, false, SurfaceFormat.Color);
            // CPU copy of the pixels, one packed ARGB uint per pixel in row-major order (index y *
            // width + x).
            m_argbData = new uint[m_width * m_height];
            if (m_hasOuterGlow)
            {
                // The glow pass below reads m_argbData, so it depends on this call filling that
                // buffer as well as the texture.
                m_bitmapFont.DrawStringToTexture(m_text, m_color, new Microsoft.Xna.Framework.Point(2, 0), m_texture2D, m_argbData);
                uint[] dataOuterGlow = new uint[m_width * m_height];
                for (int y = 0; y < m_height; y++)
                {
                    for (int x = 0; x < m_width; x++)
                    {
                        int i = y * m_width + x;
                        dataOuterGlow[i] = CalcGlowValueByCounting(x, y);
                        uint alpha = dataOuterGlow[i] & 0xFF000000;
                        // When the text color is partly transparent, every pixel left visible
                        // takes the text's alpha while keeping its RGB. For example, A = 128 sets
                        // both glow and text pixels to alpha 128.
                        if (alpha > 0 && p_color.A < 255)
                        {
                            alpha = ((uint)p_color.A) << 24;
                            dataOuterGlow[i] = dataOuterGlow[i] & 0x00FFFFFF;
                            dataOuterGlow[i] = dataOuterGlow[i] | alpha;
                        }
                    }
                }
                // The glow result replaces what was drawn into the texture, while m_argbData keeps
                // the plain text pixels.
                m_texture2D.SetData<uint>(dataOuterGlow);
            }
            else
            {
                m_bitmapFont.DrawStringToTexture(m_text, m_color, new Microsoft.Xna.Framework.Point(0, 0), m_texture2D, m_argbData);
                m_texture2D.SetData<uint>(m_argbData);
            }
        }
        static BitmapText()
        {
            FilterCoefficients = new float[5, 5]{{ 1.000f, 1.000f, 1.000f, 1.000f, 1.000f},
                                                          { 1.000f, 1.000f, 1.000f, 1.000f, 1.000f},
                                                          { 1.000f, 1.000f, 1.000f, 1.000f, 1.000f},
                                                          { 1.000f, 1.000f, 1.000f, 1.000f, 1.000f},
                                                          { 1.000f, 1.000f, 1.000f, 1.000f, 1.000f}};
            NormalizeFilter();
        }

        /// <summary>
        /// Divides each entry by the sum of all entries, so the 25 ones become 0.04 each and the
        /// table sums to 1.
        /// </summary>
        private static void NormalizeFilter()
        {
            float totalValue = 0;
            for (int x = 0; x < 5; x++)
            {
                for (int y = 0; y < 5; y++)
                {
                    totalValue += FilterCoefficients[x, y];
                }
            }
            for (int x = 0; x < 5; x++)
            {
                for (int y = 0; y < 5; y++)
                {
                    FilterCoefficients[x, y] = FilterCoefficients[x, y] / totalValue;
                }
            }
        }
        /// <summary>
        /// Returns the glow version of one pixel, worked out from m_argbData. Transparent pixels
        /// get alpha from nearby text, opaque ones pass through, and partial gray ones are made
        /// opaque.
        /// </summary>
        private uint CalcGlowValueByCounting(int x, int y)
        {
            uint oldArgb = GetTextureValue(x, y);
            byte oldA = (byte)(oldArgb >> 24);

            byte newA = 0;
            uint newArgb = oldArgb;
            // Counts non-transparent pixels in columns x-2..x+2 and rows y-3..y+1, which is 25
            // samples with the centre included but always zero here. The glow therefore reaches 3
            // rows below the text and 1 row above. Each hit adds 30 alpha: 4 hits give 120, and 9
            // or more clamp to 255.
            if (oldA == 0)
            {
                float factor = 0.0f;
                if ((GetTextureValue(x, y) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x, y + 1) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x, y - 1) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x, y - 2) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x, y - 3) >> 24) != 0) factor += 1;

                if ((GetTextureValue(x + 1, y) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x + 1, y + 1) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x + 1, y - 1) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x + 1, y - 2) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x + 1, y - 3) >> 24) != 0) factor += 1;

                if ((GetTextureValue(x - 1, y) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x - 1, y + 1) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x - 1, y - 1) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x - 1, y - 2) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x - 1, y - 3) >> 24) != 0) factor += 1;

                if ((GetTextureValue(x + 2, y) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x + 2, y + 1) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x + 2, y - 1) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x + 2, y - 2) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x + 2, y - 3) >> 24) != 0) factor += 1;

                if ((GetTextureValue(x - 2, y) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x - 2, y + 1) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x - 2, y - 1) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x - 2, y - 2) >> 24) != 0) factor += 1;
                if ((GetTextureValue(x - 2, y - 3) >> 24) != 0) factor += 1;

                factor = factor * 30;
                if (factor > 255) factor = 255;

                newA = (byte)factor;
                if (newA > 255) newA = 255;
                if (newA < oldA) newA = oldA;
            }
            else if (oldA == 255)
            {
                // Fully opaque pixels pass through unchanged.
                newA = oldA;
            }
            else
            {
                // A partly transparent pixel with equal R, G and B is treated as gray edge
                // smoothing. It becomes opaque, with all three channels set to its old alpha, so
                // alpha 100 becomes opaque (100,100,100). Partial pixels with other colors keep
                // their alpha.
                bool hasOtherColor = true;
                uint grayColor = oldArgb & 0x000000FF;
                if (grayColor == ((oldArgb & 0x0000FF00) >> 8) && grayColor == ((oldArgb & 0x00FF0000) >> 16)) hasOtherColor = false;

                if (hasOtherColor)
                {
                    newA = oldA;
                }
                else
                {
                    newA = 255;
                    newArgb = (uint)oldA | ((uint)(oldA) << 8) | ((uint)(oldA) << 16);
                }
            }

            // The RGB bytes of newArgb are kept and only the alpha byte is replaced.
            uint rgbPart = (0x00FFFFFF & newArgb);
            uint aPart = (uint)newA << 24;
            return rgbPart | aPart;
        }

        private uint GetTextureValue(int x, int y)
        {
            // Out-of-range coordinates read as 0, meaning transparent, so near the edges the
            // neighbour count simply sees fewer hits.
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return 0;
            return m_argbData[y * m_width + x];
        }

        public int Width
        {
            get { return m_width; }
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Places the texture inside the rectangle according to the flags. Centring horizontally
        /// gives Left + (Width - textWidth) / 2, so Left 10, Width 100 and text 40 give X 40, and
        /// right alignment gives 70. Without a vertical-centre flag the top edge is used. The
        /// integer division truncates, and text wider than the rectangle starts left of it.
        /// </summary>
        public void DrawText(SpriteBatch p_spriteBatch, System.Drawing.Rectangle p_rectangle, DrawStringFormat p_stringFormat)
        {
            Vector2 drawPos = new Vector2(p_rectangle.Left, p_rectangle.Top);

            if ((p_stringFormat & DrawStringFormat.HAlignCenter) != 0)
                drawPos.X = p_rectangle.Left + (p_rectangle.Width - m_width) / 2;
            else if ((p_stringFormat & DrawStringFormat.HAlignRight) != 0)
                drawPos.X = p_rectangle.Left + (p_rectangle.Width - m_width);

            if ((p_stringFormat & DrawStringFormat.VAlignCenter) != 0)
                drawPos.Y = p_rectangle.Top + (p_rectangle.Height - m_height) / 2;

            // A white tint draws the texture's own colors unchanged.
            p_spriteBatch.Draw(m_texture2D, drawPos, Microsoft.Xna.Framework.Color.White);
        }

        /// <summary>
        /// Draws the prebuilt texture at a point, tinted yellow when highlighted and white
        /// otherwise. SpriteBatch multiplies the texture colors by the tint.
        /// </summary>
        public void DrawText(SpriteBatch p_spriteBatch, Vector2 p_textPos, bool p_highLight)
        {
            Microsoft.Xna.Framework.Color col = p_highLight ? Microsoft.Xna.Framework.Color.Yellow : Microsoft.Xna.Framework.Color.White;
            p_spriteBatch.Draw(m_texture2D, p_textPos, col);
        }

        BitmapFont m_bitmapFont = null;
        String m_text = null;
         Microsoft.Xna.Framework.Color m_color = Microsoft.Xna.Framework.Color.Black;
        bool m_hasOuterGlow = false;
        Texture2D m_texture2D = null;
        int m_width = 0;
        int m_height = 0;
        /// <summary>
        /// Holds the text pixels drawn at construction, which the glow pass reads through
        /// GetTextureValue.
        /// </summary>
        uint[] m_argbData;
        static float[,] FilterCoefficients;
    }
    /// <summary>
    /// Holds the same four values the BitmapText constructor takes; as a struct it compares field
    /// by field by default.
    /// </summary>
    internal struct BitmapTextDescriptionKey
    {
        public string Text;
        public BitmapFont BitmapFont;
        public Microsoft.Xna.Framework.Color Color;
        public bool HasOuterGlow;
    }
}
