/*
 * Declares the single method a sorting strategy implements, taking a DirEntity.
 */
namespace SphereBrowser
{
    interface ISortingStrategy
    {
        void SetChildrenSortingRanks(DirEntity p_dirEntity);
    }
}
