/*
 * Supplies shared sorting strategies that assign SortingRank values to a folder's children, plus
 * the comparers they use. Each strategy sorts the children array with a comparer, then numbers
 * them from 0 in the chosen order. The forward name, write-time and type strategies rank folders
 * before files; their backward twins walk the sorted array from the end and rank files first, so
 * the whole order is reversed. Size strategies rank all children together.
 */
using System.Linq;

namespace SphereBrowser
{
    /// <summary>
    /// Single shared instances; SortingTask compares strategies by reference, so reusing these
    /// fields lets a repeated request be recognised.
    /// </summary>
    class SortingStrategyHolder
    {
        internal static AlphabeticalSortingStrategy AlphabeticalSortingStrategy = new AlphabeticalSortingStrategy();
        internal static AlphabeticalBackwardSortingStrategy AlphabeticalBackwardSortingStrategy = new AlphabeticalBackwardSortingStrategy();

        internal static FileSizeSortingStrategy FileSizeSortingStrategy = new FileSizeSortingStrategy();
        internal static FileSizeBackwardSortingStrategy FileSizeBackwardSortingStrategy = new FileSizeBackwardSortingStrategy();

        internal static LastWriteTimeSortingStrategy LastWriteTimeSortingStrategy = new LastWriteTimeSortingStrategy();
        internal static LastWriteTimeBackwardSortingStrategy LastWriteTimeBackwardSortingStrategy = new LastWriteTimeBackwardSortingStrategy();

        internal static FileTypeSortingStrategy FileTypeSortingStrategy = new FileTypeSortingStrategy();
        internal static FileTypeBackwardSortingStrategy FileTypeBackwardSortingStrategy = new FileTypeBackwardSortingStrategy();
    }

    
    class NameComparer : System.Collections.Generic.IComparer<Entity>
    {
        /// <summary>
        /// string.Compare is a culture-sensitive comparison under the current culture, in which a
        /// null name sorts before any other.
        /// </summary>
        public int Compare(Entity x, Entity y)
        {
            return string.Compare(x.Name, y.Name);
        }
    }
    class FileSizeComparer : System.Collections.Generic.IComparer<Entity>
    {
        public int Compare(Entity x, Entity y)
        {
            // Explicit three-way result of -1, 0 or 1 rather than a difference of the two sizes.
            if (x.FileSize == y.FileSize)
                return 0;
            else if (x.FileSize < y.FileSize)
                return -1;
            else
                return 1;
        }
    }
    
    class FileTypeComparer : System.Collections.Generic.IComparer<Entity>
    {
        public int Compare(Entity x, Entity y)
        {
            // Same culture-sensitive comparison, applied to the extension, so children sharing an
            // extension compare equal.
            return string.Compare(x.FileExtension, y.FileExtension);
        }
    }
    
    /// <summary>
    /// Same -1, 0, 1 pattern as the size comparer, using the == and &lt; operators of
    /// LastWriteTime's type.
    /// </summary>
    class LastWriteTimeComparer : System.Collections.Generic.IComparer<Entity>
    {
        public int Compare(Entity x, Entity y)
        {
            if (x.LastWriteTime == y.LastWriteTime)
                return 0;
            else if (x.LastWriteTime < y.LastWriteTime)
                return -1;
            else
                return 1;
        }
    }
    
    class AlphabeticalSortingStrategy : ISortingStrategy
    {
        public void SetChildrenSortingRanks(DirEntity p_dirEntity)
        {
            Entity[] aux = p_dirEntity.ChildrenCopyTS;
            // Ranks run consecutively from 0, folders then files: folders a, c and files b, d give
            // a=0, c=1, b=2, d=3.
            System.Array.Sort( aux , new NameComparer());
            int ind = 0;
            // Count() is the LINQ extension on the array and equals its Length.
            for (int i = 0; i < aux.Count(); i++)
            {
                if (aux[i] is DirEntity)
                    aux[i].SortingRank = ind++;
            }

            for (int i = 0; i < aux.Count(); i++)
            {
                if (!(aux[i] is DirEntity))
                    aux[i].SortingRank = ind++;
            }
        }
    }
    class AlphabeticalBackwardSortingStrategy : ISortingStrategy
    {
        public void SetChildrenSortingRanks(DirEntity p_dirEntity)
        {
            Entity[] aux = p_dirEntity.ChildrenCopyTS;
            System.Array.Sort(aux, new NameComparer());

            int ind = 0;
            // Walking from the end reverses the forward order: the same a, b, c, d example gives
            // d=0, b=1, c=2, a=3.
            for (int i = aux.Count() - 1; i >= 0; i--)
            {
                if (!(aux[i] is DirEntity))
                    aux[i].SortingRank = ind++;
            }
            for (int i = aux.Count() - 1; i >= 0; i--)
            {
                if ((aux[i] is DirEntity))
                    aux[i].SortingRank = ind++;
            }
        }
    }
    
    class FileSizeSortingStrategy : ISortingStrategy
    {
        public void SetChildrenSortingRanks(DirEntity p_dirEntity)
        {
            Entity[] aux = p_dirEntity.ChildrenCopyTS;
            System.Array.Sort(aux, new FileSizeComparer());

            int ind = 0;
            // Folders and files are ranked together, purely by FileSize.
            for (int i = 0; i < aux.Count(); i++)
            {
                aux[i].SortingRank = ind++;
            }
        }
    }
    class FileSizeBackwardSortingStrategy : ISortingStrategy
    {
        public void SetChildrenSortingRanks(DirEntity p_dirEntity)
        {
            Entity[] aux = p_dirEntity.ChildrenCopyTS;
            System.Array.Sort(aux, new FileSizeComparer());

            int ind = 0;
            // The largest size gets rank 0.
            for (int i = aux.Count() - 1; i >= 0; i--)
            {
                aux[i].SortingRank = ind++;
            }
        }
    }
    
    class LastWriteTimeSortingStrategy : ISortingStrategy
    {
        public void SetChildrenSortingRanks(DirEntity p_dirEntity)
        {
            Entity[] aux = p_dirEntity.ChildrenCopyTS;
            // Ascending LastWriteTime, folders first and then files.
            System.Array.Sort(aux, new LastWriteTimeComparer());

            int ind = 0;
            for (int i = 0; i < aux.Count(); i++)
            {
                if (aux[i] is DirEntity)
                    aux[i].SortingRank = ind++;
            }

            for (int i = 0; i < aux.Count(); i++)
            {
                if (!(aux[i] is DirEntity))
                    aux[i].SortingRank = ind++;
            }
        }
    }
    class LastWriteTimeBackwardSortingStrategy : ISortingStrategy
    {
        public void SetChildrenSortingRanks(DirEntity p_dirEntity)
        {
            Entity[] aux = p_dirEntity.ChildrenCopyTS;
            System.Array.Sort(aux, new LastWriteTimeComparer());

            int ind = 0;
            // The latest-written file gets rank 0, and folders follow all files.
            for (int i = aux.Count() - 1; i >= 0; i--)
            {
                if (!(aux[i] is DirEntity))
                    aux[i].SortingRank = ind++;
            }
            for (int i = aux.Count() - 1; i >= 0; i--)
            {
                if ((aux[i] is DirEntity))
                    aux[i].SortingRank = ind++;
            }
        }
    }

    class FileTypeSortingStrategy : ISortingStrategy
    {
        public void SetChildrenSortingRanks(DirEntity p_dirEntity)
        {
            Entity[] aux = p_dirEntity.ChildrenCopyTS;
            // Array.Sort is not stable, so children sharing an extension may end up in any order
            // relative to each other.
            System.Array.Sort(aux, new FileTypeComparer());

            int ind = 0;
            for (int i = 0; i < aux.Count(); i++)
            {
                if (aux[i] is DirEntity)
                    aux[i].SortingRank = ind++;
            }

            for (int i = 0; i < aux.Count(); i++)
            {
                if (!(aux[i] is DirEntity))
                    aux[i].SortingRank = ind++;
            }
        }
    }
    class FileTypeBackwardSortingStrategy : ISortingStrategy
    {
        public void SetChildrenSortingRanks(DirEntity p_dirEntity)
        {
            Entity[] aux = p_dirEntity.ChildrenCopyTS;
            System.Array.Sort(aux, new FileTypeComparer());

            int ind = 0;
            // Files come first here, in descending extension order, followed by folders in the
            // same direction.
            for (int i = aux.Count() - 1; i >= 0; i--)
            {
                if (!(aux[i] is DirEntity))
                    aux[i].SortingRank = ind++;
            }
            for (int i = aux.Count() - 1; i >= 0; i--)
            {
                if ((aux[i] is DirEntity))
                    aux[i].SortingRank = ind++;
            }
        }
    }
}
