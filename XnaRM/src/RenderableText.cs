/*
 * Pairs a text string with a color; both are fixed in the constructor and only readable
 * afterwards.
 */
using Microsoft.Xna.Framework;
namespace XnaRM
{
    public class RenderableText
    {
        string m_text;

        public string Text
        {
            get { return m_text; }
        }

        Color m_color;
        public Color Color
        {
            get { return m_color; }
        }

        public RenderableText(string p_text, Color p_color)
        {
            m_text = p_text;
            m_color = p_color;
        }
    }
}
