/*
 * Carries the old and new path of a renamed item, plus the server's error text, to
 * ItemRenamedEvent handlers.
 */
using System;

namespace Tinker.AirMount
{
	public class ItemRenamedEventArgs : EventArgs
	{
		public ItemRenamedEventArgs(string itemPath, string newItemPath, string error)
		{
			ItemPath = itemPath;
			NewItemPath = newItemPath;
			Error = error;
		}
		public readonly string ItemPath;
		public readonly string NewItemPath;
		public readonly string Error;
	}
}
