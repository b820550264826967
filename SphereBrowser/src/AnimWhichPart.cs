/*
 * Defines four named choices, numbered zero to three, for animation parts.
 */
namespace SphereBrowser
{
    public enum AnimWhichPart
    {
        Simple = 0,
        PartFirst = 1,
        PartLast = 2,
        Separate = 3,
    }
}
