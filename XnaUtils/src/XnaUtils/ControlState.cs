/*
 * Control states in which LastState has the value 6, equal to the count of real states.
 */
namespace XnaUtils
{
    public enum ControlState
    {
        Normal,
        Disabled,
        Hidden,
        Focus,
        MouseOver,
        Pressed,
        LastState
    };
}
