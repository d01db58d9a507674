/*
 * Receives a DropSetItem's completion and its progress as an int.
 */
using Tinker.Kit;

namespace Tinker.AirMount
{
    internal interface IDropSetItemDelegate
    {
        void DropSetItemDidComplete(DropSetItem item);
        void DropSetItemDidUpdateProgress(DropSetItem item, int progress);
    }
}
