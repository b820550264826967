/*
 * Camera key codes stored as a byte. MaxKeys has the value 8, equal to the count of real keys, and
 * Unknown is 0xFF.
 */
namespace XnaUtils
{
    public enum CameraKeys : byte
    {
        StrafeLeft = 0,
        StrafeRight,
        MoveForward,
        MoveBackward,
        MoveUp,
        MoveDown,
        Reset,
        ControlDown,
        MaxKeys,
        Unknown = 0xff
    };
}
