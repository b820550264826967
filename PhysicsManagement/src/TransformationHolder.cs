/*
 * Holds a settable matrix together with a read-only inverse.
 */
using Microsoft.Xna.Framework;

namespace PhysicsManagement
{
    public interface TransformationHolder
    {
        Matrix Tr { get; set; }
        Matrix InverseTr { get;}
    } // transformationholder
}
