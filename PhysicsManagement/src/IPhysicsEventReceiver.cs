using Microsoft.Xna.Framework;

namespace PhysicsManagement
{
    /// <summary>
    /// All user-intended events are encapsulated into this interface.
    /// </summary>
    public interface IPhysicsEventReceiver
    {
        /// <summary>
        /// center of the sphere has been entered by the camera. thist event occurs exactly once in a sequence of entries and exits.
        /// </summary>
        void OnInCenter();

        /// <summary>
        /// center of the sphere has been exited by the camera.
        /// </summary>
        void OnOutOfCenter();

        /// <summary>
        /// the user rotates the spheres content.
        /// </summary>
        void RotateInPlace(short p_x, short p_y, Microsoft.Xna.Framework.Matrix p_startRot, int p_sumx, int p_sumy);

        /// <summary>
        /// a means of identification when initializing the interface.
        /// </summary>
        string Description { get; }

        bool HasForceField();
    }
}
