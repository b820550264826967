/*
 * Defines the layout contract and a spiral layout that places child entities on turns around a
 * parent. SetEntityCount must come first: it sizes the per-rank caches and computes a shift that
 * centers a small set. GetTransformation works under a reader lock. It computes and caches a
 * rotation for each sorting rank on demand, then combines it with a scale and an outward offset.
 * Setting SpiralShift clears the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using XnaUtils;
using PhysicsManagement;


namespace SphereBrowser
{
    abstract class ILayoutStrategy : SharedResource, ILayoutEntityTransformer
    {
        abstract public void SetEntityCount(int p_NumOfElements);
        abstract public void AddAnotherItem();
        abstract public void AddItem(Matrix p_matrix);

        abstract public int MinElem();
        abstract public int GetRow(int p_absIndex);
        
        abstract public Matrix GetTransformation(ILayoutEntity p_layoutEntity);
    }


    class DynamicSpiralLayout : ILayoutStrategy
    {
        private float m_spiralShift;
        private List<Matrix> m_calculatedMatrices;
        private List<bool> m_isMatrixCalculated;
        private List<bool> m_isFile;
        /// <summary>
        /// 25 items make up one turn, and at most 5 turns are shown.
        /// </summary>
        private int m_elemPerSpiral = 25;
        private int m_numVisibleSpiral = 5;
        private int m_nItems = 0; // Total number of items to show

        private float m_startSpiral = 0.0f;

        /// <summary>
        /// A near-zero scale returned for items that fall outside the visible turns.
        /// </summary>
        private static Matrix g_matrixEmpty = Matrix.CreateScale(0.001f);
        public int NumSpiral
        {
            get { return m_numVisibleSpiral; }
        }


        internal float SpiralShift
        {
            get { return m_spiralShift; }
            set
            {
                m_spiralShift = value;
                // Forces every cached rotation to be recomputed with the new shift. StartSpiral
                // has no such effect.
                for (int i = 0; i < m_isMatrixCalculated.Count; i++)
                {
                    m_isMatrixCalculated[i] = false;
                }
            }
        }
        internal float StartSpiral
        {
            get { return m_startSpiral; }
            set { m_startSpiral = value; }
        }

        /// <summary>
        /// Replaces all three lists with p_n entries each, all marked as not calculated.
        /// </summary>
        private void AllocMatrices(int p_n)
        {
            m_calculatedMatrices = new List<Matrix>(p_n);
            m_calculatedMatrices.AddRange(new Matrix[p_n]);
            bool[] bools = new bool[p_n];

            m_isMatrixCalculated = new List<bool>(p_n);
            m_isMatrixCalculated.AddRange(bools);

            m_isFile = new List<bool>(p_n);
            m_isFile.AddRange(bools);

            for (int i = 0; i < p_n; i++)
            {
                m_isMatrixCalculated[i] = false;
            }
        }

        override public void SetEntityCount(int p_numOfElements)
        {
            m_nItems = p_numOfElements;
            AllocMatrices(m_nItems);
            m_spiralShift = 0.0f;
            // This is ceiling division: 60 items give (60 + 24) / 25 = 3 turns. That is fewer than
            // 5, so the shift is (5 - 3) / 2 = 1, centering the three turns.
            int numSpirals = (m_nItems + m_elemPerSpiral - 1) / m_elemPerSpiral;
            if (numSpirals < m_numVisibleSpiral)
            {
                m_spiralShift = (m_numVisibleSpiral - numSpirals) / 2.0f;
            }


        }
        override public void AddItem(Matrix p_matrix)
        {
        }

        override public void AddAnotherItem()
        {
            throw new Exception("The method or operation is not implemented.");
        }
        private Matrix CalculateMatrix(int p_iAbsIndex, bool p_bFile)
        {
            int numSpirals = (m_nItems + m_elemPerSpiral - 1) / m_elemPerSpiral;
            // Index 30 with shift 1 gives 30 / 25 + 1 = 2.2, which is inside [0, 5) after
            // wrapping, so it stays 2.2. With 200 items (8 turns), index 150 gives 6, which
            // survives wrapping by 8 and is then hidden.
            float fSL = (float)p_iAbsIndex / (float)m_elemPerSpiral + m_spiralShift;
            if (numSpirals < m_numVisibleSpiral)
                fSL -= (float)(Math.Floor(fSL / ((float)m_numVisibleSpiral))) * m_numVisibleSpiral;
            else
                fSL -= (float)(Math.Floor(fSL / ((float)numSpirals))) * numSpirals;



            if (fSL < 0.0f || fSL >= m_numVisibleSpiral)
                return g_matrixEmpty;


            // Index 30 gives angle 5 / 25 · 2π + π = 1.4π. The X tilt is 2.2 / 5 · 2 - 1 + π/2.
            float fTheta = (float)(p_iAbsIndex % m_elemPerSpiral) / (float)m_elemPerSpiral * MathHelper.TwoPi;
            fTheta += MathHelper.Pi;
            const float c_fD2 = MathHelper.PiOver2;
            // Spirals are vertical and horizontal from the perspective of eye and down from the earth perspective
            return Matrix.CreateRotationX(fSL / (float)m_numVisibleSpiral * 2.0f-1.0f + c_fD2)
                    * Matrix.CreateRotationZ(fTheta)
                    * Matrix.CreateRotationX(-c_fD2);


        }


        /// <summary>
        /// Fixed at 50, whatever the count.
        /// </summary>
        override public int MinElem()
        {
            return 50;
        }

        public float GetSpiralshiftForCentering(Entity p_entity)
        {
            int rank = p_entity.SortingRank;
            // An out-of-range rank leaves the shift unchanged.
            if (rank < 0 || rank >= m_nItems)
                return m_spiralShift;

            float fdSL = 1.0f / m_elemPerSpiral;
            float fSL = m_spiralShift + rank * fdSL;
            // Returns the shift that puts this rank in the middle of the five turns. For example,
            // shift 0 and rank 50 give 0.5, so that 50 / 25 + 0.5 = 2.5.
            return m_spiralShift + (float)m_numVisibleSpiral / 2.0f - fSL;
        }



        override public int GetRow(int p_absIndex)
        {
            // The turn that an index falls on.
            return p_absIndex / m_elemPerSpiral;
        }
        override public Matrix GetTransformation(ILayoutEntity p_sortableType)
        {
            using (ReaderLock)
            {
                bool bFile = p_sortableType.IsFile;
                int iAbsIndex = p_sortableType.SortingRank;

                float off = 1.0f + (bFile ? TransformationLink.OrbitFileOffset - 22 : TransformationLink.OrbitDirOffset - 40) / 250.0f;
                float scale = bFile ? 0.2f : 0.14f;

                // The cached rotation depends only on rank and shift, because CalculateMatrix does
                // not read p_bFile. Scale and offset are applied anew on every call.
                if (!m_isMatrixCalculated[iAbsIndex])
                {
                    m_calculatedMatrices[iAbsIndex] = CalculateMatrix(iAbsIndex, bFile);
                    m_isMatrixCalculated[iAbsIndex] = true;
                }
                // With XNA row vectors, the item is first scaled, then pushed out along Z, then
                // rotated onto its spiral position.
                return Matrix.CreateScale(scale)
                    * Matrix.CreateTranslation(new Vector3(0.0f, 0.0f, off))
                    * m_calculatedMatrices[iAbsIndex];
            }
        }

    }
}
