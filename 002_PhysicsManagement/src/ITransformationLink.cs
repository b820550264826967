using Microsoft.Xna.Framework;

namespace PhysicsManagement
{
    public interface ITransformationLink
    {
        Matrix getTr(TransformationRequestType p_request);
    }

    public enum TransformationRequestType
    {
        Undefined,
        CameraMoved,
        MouseMoved,
        Rotation,
        DontInvoke,
        Reset,
	NoHyperBolic
    } // TransformationRequestType
} // PhysicsManagement
