/*
 * Carries the path of an updated item to ItemUpdatedEvent handlers.
 */
using System;

namespace Tinker.AirMount
{
	public class ItemUpdatedEventArgs : EventArgs
	{
		public ItemUpdatedEventArgs(string itemPath)
		{
			ItemPath = itemPath;
		}
		public readonly string ItemPath;
	}
}
