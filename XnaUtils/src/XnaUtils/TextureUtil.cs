/*
 * Copies one glyph rectangle out of a font texture into a pixel buffer owned by the caller,
 * recolouring it on the way and keeping each pixel's alpha.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


using SysColor = System.Drawing.Color;
using SysBitmap = System.Drawing.Bitmap;
using XnaColor = Microsoft.Xna.Framework.Color;

namespace XnaUtils
{
    public class TextureUtil
    {
        public static bool DrawStringToTexture(Texture2D p_source, Rectangle p_sourceRect, Point p_pos, XnaColor p_foregroundColor, 
                                                uint[] p_argbTarget, int p_targetFullWidth, int p_targetFullHeight)
        {
            if (p_source.Format != SurfaceFormat.Color)
                return false;

          // Reads only the glyph rectangle into a tight array that is p_sourceRect.Width values
          // wide.
          uint[] pixels = new uint[p_sourceRect.Width * p_sourceRect.Height];
          p_source.GetData<uint>(0, p_sourceRect, pixels, 0, p_sourceRect.Width * p_sourceRect.Height);

          // Keeps the three colour bytes of the foreground and drops its alpha, so each copied
          // pixel takes its coverage from the glyph and its colour from the foreground.
          uint foregroundColorValue = p_foregroundColor.PackedValue & 0x00FFFFFF;


          for( int y = 0;  y < p_sourceRect.Height ; y++)
          {
              for( int x = 0;  x < p_sourceRect.Width ; x++ )
              {
                  // A glyph pixel 0x80FFFFFF with a foreground packed as 0xFF0000FF becomes
                  // 0x800000FF: alpha 0x80 is kept and the rest is replaced.
                  uint val = pixels[y * p_sourceRect.Width + x];

                  // There is no clipping, so the whole rectangle placed at p_pos must lie inside
                  // the target. An index past the end of the buffer throws.
                  int targetX = p_pos.X + x;
                  int targetY = p_pos.Y + y;

                  // Fully empty pixels are written as zero rather than skipped, so they clear
                  // whatever the target held there.
                  if (val == 0)
                      p_argbTarget[targetY * p_targetFullWidth + targetX] = val;
                  else
                      p_argbTarget[targetY * p_targetFullWidth + targetX] = (val & 0xFF000000) | foregroundColorValue;
              }
          }

            return true;
        }
    }
}
