/*
 * Maps a layout entity to the matrix that places it.
 */
using Microsoft.Xna.Framework;

namespace PhysicsManagement
{
    public interface ILayoutEntityTransformer
    {
        Matrix GetTransformation(ILayoutEntity p_layoutEntity);
    }

}
