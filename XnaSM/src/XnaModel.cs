/*
 * Bundles an XNA model with a string guid and a world matrix for AddXnaModel. Each property reads
 * or writes one field with no checks, so all three can be replaced after construction.
 */
using System;

namespace XnaSM
{
    public class XnaModel
    {
        string m_guid;
        Microsoft.Xna.Framework.Graphics.Model m_model;
        /// <summary>
        /// Matrix is a struct, so WorldMx returns a copy, and changing that copy leaves this field
        /// unchanged.
        /// </summary>
        Microsoft.Xna.Framework.Matrix m_worldMx;

        public XnaModel(string p_guid, Microsoft.Xna.Framework.Graphics.Model p_model, Microsoft.Xna.Framework.Matrix p_worldMx)
        {
            m_guid = p_guid;
            m_model = p_model;
            m_worldMx = p_worldMx;
        }

        public string Guid
        {
            get
            {
                return m_guid;
            }
            set
            {
                m_guid = value;
            }
        }

        public Microsoft.Xna.Framework.Graphics.Model Model
        {
            get
            {
                return m_model;
            }
            set
            {
                m_model = value;
            }
        }

        public Microsoft.Xna.Framework.Matrix WorldMx
        {
            get
            {
                return m_worldMx;
            }
            set
            {
                m_worldMx = value;
            }
        }
    }
}
