/*
 * Two helpers sort levels of detail into the two invisible levels and all the rest; each helper
 * returns the negation of the other.
 */
using PhysicsManagement;

namespace SphereBrowser
{
    static class LODHelper
    {
        public static bool IsInvisible(LOD p_lod)
        {
            return p_lod == LOD.InvisiblySmall  || p_lod == LOD.InvisiblyLarge;
        }

        public static bool IsVisible(LOD p_lod)
        {
            return p_lod != LOD.InvisiblySmall && p_lod != LOD.InvisiblyLarge;
        }
    }
}
