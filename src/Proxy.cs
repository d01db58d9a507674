/*
 * Serves as the abstract base for drive proxies. It declares the events raised for server
 * notifications and gives every operation a default that does no work, so a subclass overrides
 * only what it supports. Defaults return an empty array for directory contents, a new empty
 * FileMetadata for attributes, and null for thumbnail and mount paths; the void operations do
 * nothing. Subclasses can raise the events only through the protected On methods, which pass this
 * as the sender and do nothing when no handler is attached.
 */
using System;

using Tinker.Kit;

namespace Tinker.AirMount
{
	public abstract class Proxy
	{
		// ==================================================
		// MARK:				ATTRIBUTES
		// ==================================================

		public event EventHandler<ItemUpdatedEventArgs> ItemUpdatedEvent;
		public event EventHandler<IconReadyEventArgs> IconReadyEvent;
		public event EventHandler<ItemDeletedEventArgs> ItemDeletedEvent;
		public event EventHandler<ItemCreatedEventArgs> ItemCreatedEvent;
		public event EventHandler<ItemRenamedEventArgs> ItemRenamedEvent;
		public event EventHandler<ItemMovedEventArgs> ItemMovedEvent;
		public event EventHandler<DeviceUnmountedEventArgs> DeviceUnmountedEvent;
		public event EventHandler<DropCancelledEventArgs> DropCancelledEvent;

		// ==================================================
		// MARK:				OPERATIONS
		// ==================================================

		public virtual FileMetadata[] ContentsOfDirectory(string path)
		{
			// An empty array here differs from DriveProxy, which returns null on any failure.
			return new FileMetadata[0];
		}

		public virtual FileMetadata AttributesOfItem(string path)
		{
			return new FileMetadata();
		}

		public virtual string GetThumbnail(string path)
		{
			return null;
		}

		public virtual string GetMountPath(string path)
		{
			return null;
		}

        public virtual void SetDragDropPaths(string[] paths) { }

        public virtual void SetOpenPaths(string[] paths) { }

		public virtual void RenameItem(string path, string newPath) { }

		public virtual void DeleteItem(string path) { }

		public virtual void CreateItem(string path, FileMetadata metadata) { }

		public virtual void MoveItem(string from, string to, bool dryRun = true) { }

        public virtual void DropStart(string deviceName, string dropID) { }

		public virtual void DropUpdate(string deviceName, string dropID, uint itemsCount, int progress) { }

		public virtual void DropEnd(string deviceName, string dropID, string error) { }

		// ==================================================
		// MARK:				EVENT HANDLER
		// ==================================================

		protected virtual void OnItemUpdated(ItemUpdatedEventArgs e)
		{
			// The null-conditional reads the delegate once, so removing the last handler on
			// another thread between check and call cannot cause a NullReferenceException.
			ItemUpdatedEvent?.Invoke(this, e);
		}

		protected virtual void OnIconReady(IconReadyEventArgs e)
		{
			IconReadyEvent?.Invoke(this, e);
		}

		protected virtual void OnItemDeleted(ItemDeletedEventArgs e)
		{
			ItemDeletedEvent?.Invoke(this, e);
		}

		protected virtual void OnItemCreated(ItemCreatedEventArgs e)
		{
			ItemCreatedEvent?.Invoke(this, e);
		}

		protected virtual void OnItemRenamed(ItemRenamedEventArgs e)
		{
			ItemRenamedEvent?.Invoke(this, e);
		}

		protected virtual void OnItemMoved(ItemMovedEventArgs e)
		{
			ItemMovedEvent?.Invoke(this, e);
		}

		protected virtual void OnDeviceUnmounted(DeviceUnmountedEventArgs e)
		{
			DeviceUnmountedEvent?.Invoke(this, e);
		}

		protected virtual void OnDropCancelled(DropCancelledEventArgs e)
		{
			DropCancelledEvent?.Invoke(this, e);
		}
	}
}
