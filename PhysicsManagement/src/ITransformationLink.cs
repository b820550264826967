/*
 * Defines one step of a transformation chain: each link returns a matrix from getTr, and the
 * request type is passed inward so each link can react to it.
 */
using Microsoft.Xna.Framework;

namespace PhysicsManagement
{
    public interface ITransformationLink
    {
        Matrix getTr(TransformationRequestType p_request);
    }

    /// <summary>
    /// Request kinds passed along the chain; links forward the value they receive.
    /// </summary>
    public enum TransformationRequestType
    {
        Undefined,
        CameraMoved,
        MouseMoved,
        Rotation,
        DontInvoke,
        Reset,
	NoHyperBolic,
        Full,
        FULLSIZE,
        NoTransformation,
        QuickReturnWithoutProcessing,
        SRT,
        SRTCmp,
        Scale,
        Translation,
        PickingOnly,
        TR_STABILIZE_ORIENTATION,
        TR_STANDARD,
        TR_INCLUDE_WARP_SURFACE
    } // TransformationRequestType
} // PhysicsManagement
