/*
 * Names the three horizontal and vertical anchor choices a 3D label can take.
 */
namespace XnaSM
{
    public enum Label3DAlignment
    {
        CenteredXY,
        CenteredXBottomY,
        LeftXBottomY
    }
}
