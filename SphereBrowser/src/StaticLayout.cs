using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

using Microsoft.Xna.Framework.Graphics;
using XnaUtils;
using PhysicsManagement;

namespace SphereBrowser
{
    /// <summary>
    /// Main purpose for creating this class is when new data of _current_ and _sibling_ levels are 
    /// received (already sorted), main layout has no way to direct new indices
    /// </summary>
    internal class StaticLayout : ILayoutStrategy
    {
        private List<Matrix> m_matrices = new List<Matrix>();

        public StaticLayout() { }

        public override void AddItem(Matrix p_matrix)
        {
            m_matrices.Add(p_matrix);
        }

        public override void AddAnotherItem()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override int GetRow(int p_absIndex)
        {
            if (p_absIndex < m_matrices.Count)
                return 0;
            else
                return -1;
        }

        // this call is not needed.
        public override void SetEntityCount(int p_NumOfElements)
        {
            throw new Exception("The method or operation is not implemented.");
        }


        public override int MinElem()
        {
            throw new Exception("The method or operation is not implemented.");
        }


        /// <summary>
        /// Returns the world matrix for a given ISortable type. 
        ///
        /// What we're hiding here is the fact that we allow dynamic changes to the visible model and
        /// therefore the RowEntities (ISortable types) aren't themselves linked to the static model.
        /// So, when the xml is updated, the SortManager Needs to keep track of which elements are on
        /// which rows.. 
        /// </summary>
        override public Matrix GetTransformation(ILayoutEntity p_sortableType)
        {
            using (ReaderLock)
            {
                return m_matrices[p_sortableType.SortingRank];
            }
        }
    }
}
