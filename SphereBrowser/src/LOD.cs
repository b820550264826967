/*
 * Ranks four detail levels, from InvisiblySmall at zero to InvisiblyLarge at three.
 */
namespace SphereBrowser
{
    enum LOD
    {
        InvisiblySmall = 0,
        Coarse = 1,
        Fine = 2,
        InvisiblyLarge = 3,
    }
}
