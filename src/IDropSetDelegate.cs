/*
 * Receives a DropSet's item updates, with a completion flag, and its progress.
 */
namespace Tinker.AirMount
{
    internal interface IDropSetDelegate
    {
        void DropSetDidUpdateItem(DropSet set, DropSetItem item, bool complete);
        void DropSetDidUpdateProgress(DropSet set, int progress );
    }
}
