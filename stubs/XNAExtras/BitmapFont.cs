/*
 * Stand-in for the third-party XNAExtras BitmapFont (a bitmap font for XNA that no package
 * registry serves). It reads the font XML it is given, in this form:
 *
 *   <font image="Segoe_ui_10.png" lineheight="14">
 *     <glyph code="65" x="0" y="0" width="7" height="14" advance="8" />
 *   </font>
 *
 * image names the glyph sheet beside the XML; each glyph gives a character code, the rectangle
 * that holds it on the sheet (its top is the top of the line) and how far the pen moves after it.
 * A character without a glyph takes no room and draws nothing. Strings are measured from the
 * advances, drawn glyph by glyph through a SpriteBatch, and written into ARGB buffers from the
 * sheet's pixels as System.Drawing decodes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XNAExtras
{
    public class BitmapFont
    {
        struct Glyph
        {
            public Rectangle Source;
            public int Advance;
        }

        Dictionary<char, Glyph> m_glyphs = new Dictionary<char, Glyph>();
        string m_imagePath;
        int m_lineHeight;
        GraphicsDevice m_device = null;
        Texture2D m_texture = null;
        SpriteBatch m_sprite = null;
        // The sheet decoded to ARGB on the first DrawStringToTexture.
        int[] m_sheetPixels = null;
        int m_sheetWidth;

        public BitmapFont(string p_xmlPath)
        {
            XmlDocument doc = new XmlDocument();
            using (Stream s = File.OpenRead(p_xmlPath))
                doc.Load(s);
            XmlElement font = doc.DocumentElement;
            // The callers' paths may use either separator, so the folder is cut at the last of them.
            string folder = p_xmlPath.Substring(0, p_xmlPath.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
            m_imagePath = folder + font.GetAttribute("image");
            m_lineHeight = int.Parse(font.GetAttribute("lineheight"));
            foreach (XmlElement e in font.GetElementsByTagName("glyph"))
            {
                Glyph g;
                g.Source = new Rectangle(int.Parse(e.GetAttribute("x")), int.Parse(e.GetAttribute("y")),
                                         int.Parse(e.GetAttribute("width")), int.Parse(e.GetAttribute("height")));
                g.Advance = int.Parse(e.GetAttribute("advance"));
                m_glyphs[(char)int.Parse(e.GetAttribute("code"))] = g;
            }
        }

        public void Reset(GraphicsDevice p_device)
        {
            m_device = p_device;
            using (Stream s = File.OpenRead(m_imagePath))
                m_texture = Texture2D.FromStream(p_device, s);
            m_sprite = new SpriteBatch(p_device);
        }

        public GraphicsDevice GraphicsDevice
        {
            get { return m_device; }
        }

        public int LineHeight
        {
            get { return m_lineHeight; }
        }

        public int MeasureString(string p_text)
        {
            int width = 0;
            Glyph g;
            foreach (char c in p_text)
                if (m_glyphs.TryGetValue(c, out g))
                    width += g.Advance;
            return width;
        }

        public int MeasureString(string p_format, params object[] p_args)
        {
            return MeasureString(string.Format(p_format, p_args));
        }

        /// <summary>
        /// Draws at (x, y), the top left of the line, in its own sprite batch.
        /// </summary>
        public void DrawString(int p_x, int p_y, Color p_color, string p_format, params object[] p_args)
        {
            string text = p_args.Length > 0 ? string.Format(p_format, p_args) : p_format;
            m_sprite.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            Glyph g;
            foreach (char c in text)
            {
                if (!m_glyphs.TryGetValue(c, out g))
                    continue;
                m_sprite.Draw(m_texture, new Rectangle(p_x, p_y, g.Source.Width, g.Source.Height), g.Source, p_color);
                p_x += g.Advance;
            }
            m_sprite.End();
        }

        /// <summary>
        /// Writes the glyphs' pixels into p_argbBuffer, which is p_target.Width pixels wide, from
        /// p_pos on. Each covered pixel keeps the sheet's alpha and takes the colour's other
        /// channels (as a packed XNA colour); empty sheet pixels and pixels outside the buffer are
        /// left alone.
        /// </summary>
        public void DrawStringToTexture(string p_text, Color p_color, Point p_pos, Texture2D p_target, uint[] p_argbBuffer)
        {
            if (m_sheetPixels == null)
                DecodeSheet();
            int width = p_target.Width;
            int height = p_argbBuffer.Length / width;
            uint colour = p_color.PackedValue & 0x00FFFFFF;
            int penX = p_pos.X;
            Glyph g;
            foreach (char c in p_text)
            {
                if (!m_glyphs.TryGetValue(c, out g))
                    continue;
                for (int y = 0; y < g.Source.Height; y++)
                {
                    for (int x = 0; x < g.Source.Width; x++)
                    {
                        uint alpha = (uint)m_sheetPixels[(g.Source.Y + y) * m_sheetWidth + g.Source.X + x] >> 24;
                        int tx = penX + x;
                        int ty = p_pos.Y + y;
                        if (alpha == 0 || tx < 0 || ty < 0 || tx >= width || ty >= height)
                            continue;
                        p_argbBuffer[ty * width + tx] = (alpha << 24) | colour;
                    }
                }
                penX += g.Advance;
            }
        }

        void DecodeSheet()
        {
            using (Stream s = File.OpenRead(m_imagePath))
            using (System.Drawing.Bitmap sheet = new System.Drawing.Bitmap(s))
            {
                m_sheetWidth = sheet.Width;
                System.Drawing.Imaging.BitmapData data = sheet.LockBits(new System.Drawing.Rectangle(0, 0, sheet.Width, sheet.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                m_sheetPixels = new int[sheet.Width * sheet.Height];
                for (int y = 0; y < sheet.Height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, m_sheetPixels, y * sheet.Width, sheet.Width);
                sheet.UnlockBits(data);
            }
        }
    }
}
