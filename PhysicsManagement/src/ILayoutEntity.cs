/*
 * Describes an item a layout places: its sorting rank and file flag.
 */
using Microsoft.Xna.Framework;

namespace PhysicsManagement
{
    public interface ILayoutEntity
    {
        int SortingRank { get;}
        bool IsFile { get;} 
    }
}
