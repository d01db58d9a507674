/*
 * Carries the created item's path, its parsed metadata and the server's error text to
 * ItemCreatedEvent handlers.
 */
using System;

using Tinker.Kit;

namespace Tinker.AirMount
{
	public class ItemCreatedEventArgs : EventArgs
	{
		public ItemCreatedEventArgs(string itemPath, FileMetadata fileMetadata, string error)
		{
			ItemPath = itemPath;
			FileMetadata = fileMetadata;
			Error = error;
		}
		public readonly string ItemPath;
		public readonly FileMetadata FileMetadata;
		public readonly string Error;
	}
}
