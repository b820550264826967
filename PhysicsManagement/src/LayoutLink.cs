/*
 * Places one entity by combining the matrix its layout gives for it with the matrix from the rest
 * of the chain.
 */
using Microsoft.Xna.Framework;

namespace PhysicsManagement
{
    public class LayoutLink : TransformationLink
    {
        private ILayoutEntityTransformer m_layout;
        private ILayoutEntity m_sortableType;

        public LayoutLink(ITransformationLink p_nextLink, ILayoutEntity p_sortableType,
            ILayoutEntityTransformer p_layout) : base(p_nextLink) {
            m_sortableType = p_sortableType;
            m_layout = p_layout;
        }

        public override Matrix getTr(TransformationRequestType p_request)
        {
            // XNA matrices act on row vectors, so the layout matrix is applied first and the inner
            // chain's matrix after it; swapping the operands changes the result.
            return m_layout.GetTransformation(m_sortableType) * m_nextLink.getTr(p_request);
        }
    }
}
