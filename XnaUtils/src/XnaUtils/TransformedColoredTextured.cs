/*
 * Holds one pre-transformed vertex: a screen position with reciprocal homogeneous W, a diffuse
 * colour and one texture coordinate. Format names those parts as vertex format flags. The colour
 * is kept twice, as a Color and as its packed ARGB int. Each constructor fills both copies from
 * whichever form it receives.
 */
using System;
using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;

using Color = System.Drawing.Color;
using System.Drawing;

namespace XnaUtils
{
    [Serializable]
    public struct TransformedColoredTextured
    {
        /// <summary>
        /// Transformed marks positions that are already in screen space, Diffuse a colour per
        /// vertex and Texture1 a single set of texture coordinates.
        /// </summary>
        public const VertexFormats Format = VertexFormats.Transformed | VertexFormats.Diffuse | VertexFormats.Texture1;

        /// <summary>
        /// m_color and m_coloValue are separate copies. The Color and ColorValue setters each
        /// change only their own copy, so callers must set both to keep them matching.
        /// </summary>
        private Color m_color;

        private int m_coloValue;
        private float m_xvalue;
        private float m_yvalue;
        private float m_zvalue;
        private float m_rhwvalue;
        private float m_uvalue;
        private float m_vvalue;


        public TransformedColoredTextured(float xvalue, float yvalue, float zvalue, float rhwvalue, Color c, float uvalue, float vvalue)
        {
            m_color = c;
            m_coloValue = c.ToArgb();

            m_xvalue = xvalue;
            m_yvalue = yvalue;
            m_zvalue = zvalue;
            m_rhwvalue = rhwvalue;
            m_uvalue = uvalue;
            m_vvalue = vvalue;
        }

        public TransformedColoredTextured(float xvalue, float yvalue, float zvalue, float rhwvalue, int c, float uvalue, float vvalue)
        {
            // c is read as 0xAARRGGBB, so 0x80FF0000 gives half-transparent red.
            m_color = Color.FromArgb(c);
            m_coloValue = c;

            m_xvalue = xvalue;
            m_yvalue = yvalue;
            m_zvalue = zvalue;
            m_rhwvalue = rhwvalue;
            m_uvalue = uvalue;
            m_vvalue = vvalue;
        }

        public Color Color
        {
            get { return m_color; }
            set { m_color = value; }
        }

        public int ColorValue
        {
            get { return m_coloValue; }
            set { m_coloValue = value; }
        }

        /// <summary>
        /// Holds the reciprocal of homogeneous W that goes with the screen-space X, Y and Z.
        /// </summary>
        public float Rhw
        {
            get { return m_rhwvalue; }
            set { m_rhwvalue = value; }
        }

        public float U
        {
            get { return m_uvalue; }
            set { m_uvalue = value; }
        }

        public float V
        {
            get { return m_vvalue; }
            set { m_vvalue = value; }
        }

        public float X
        {
            get { return m_xvalue; }
            set { m_xvalue = value; }
        }

        public float Y
        {
            get { return m_yvalue; }
            set { m_yvalue = value; }
        }

        public float Z
        {
            get { return m_zvalue; }
            set { m_zvalue = value; }
        }

    }



}
