/*
 * The first link of a transformation chain. It ignores the request type and returns the parent
 * entity's Tr, read anew at each call.
 */
using Microsoft.Xna.Framework;
using PhysicsManagement;

namespace SphereBrowser
{
  class ParentEntityTransformation : ITransformationLink
    {
        private Entity m_entity;

        public ParentEntityTransformation(Entity p_entity)
        {
            m_entity = p_entity;
        }
        public Matrix getTr(TransformationRequestType p_request)
        {
            return m_entity.Tr;
        }
    }
}
