/*
 * Carries the deleted item's path and the server's error text to ItemDeletedEvent handlers.
 */
using System;

namespace Tinker.AirMount
{
	public class ItemDeletedEventArgs : EventArgs
	{
		public ItemDeletedEventArgs(string itemPath, string error)
		{
			ItemPath = itemPath;
			Error = error;
		}
		public readonly string ItemPath;
		public readonly string Error;
	}
}
