/*
 * A process-wide singleton that forwards caller commands (listing, attributes, thumbnails, rename,
 * delete, create, move, drop progress) to a DriveProxy and receives the results later through
 * proxy events. Outgoing paths go through GetProxyPath and incoming ones through GetNamespacePath,
 * which currently return their input unchanged. Each event handler first rejects empty paths with
 * a warning. It then reconciles the shared DriveCache entries, refreshes folder views, and on
 * errors undoes optimistic items and reports through NotificationManager.
 */
using System;
using System.Timers;
using Newtonsoft.Json;
using NLog;
using LogicNP.EZNamespaceExtensions;
using System.IO;
using Tinker.Kit;

namespace Tinker.AirMount
{
    // drive proxy client
    public class DriveBrowser
	{    
		/// <summary>
		/// Created lazily by Instance and never replaced afterwards.
		/// </summary>
		private static DriveBrowser instance;
		public static DriveBrowser Instance {
			get {
				// Double-checked locking: the outer test skips the lock once the instance exists,
				// and the inner test stops two threads that both passed the outer test from each
				// building a DriveBrowser.
				if (instance == null) {
					lock (instanceLock) {
						if (instance == null) {
							instance = new DriveBrowser();
						}
					}
				}
				
				// return singleton instance
				return instance;
			}
		}
		
		/// <summary>
		/// Static, so it exists before any thread can reach the lock in Instance.
		/// </summary>
		private static readonly Object instanceLock = new Object();
		private Proxy proxy;
        /// <summary>
        /// The logger name is the class name with the library version appended.
        /// </summary>
        private static Logger logger = LogManager.GetLogger(typeof(DriveBrowser).Name + LibraryInfo.LibVersion);
		
		/// <summary>
		/// The constructor runs only through Instance, so each proxy event gets exactly one
		/// handler.
		/// </summary>
		private DriveBrowser()
		{
			proxy = new DriveProxy();
            proxy.ItemUpdatedEvent += Proxy_ItemUpdated;
            proxy.IconReadyEvent += Proxy_IconReady;
            proxy.ItemDeletedEvent += Proxy_ItemDeleted;
            proxy.ItemCreatedEvent += Proxy_ItemCreated;
            proxy.ItemRenamedEvent += Proxy_ItemRenamed;
            proxy.ItemMovedEvent += Proxy_ItemMoved;
            proxy.DeviceUnmountedEvent += Proxy_DeviceUnmountedEvent;
            proxy.DropCancelledEvent += Proxy_DropCancelledEvent;
		}
        #region Proxy event handler
        /// <summary>
        /// An empty drop ID is logged and ignored; otherwise the whole drop set with that ID is
        /// cancelled.
        /// </summary>
        private void Proxy_DropCancelledEvent(object sender, DropCancelledEventArgs e)
        {
            string dropID = e.DropID;
            if (string.IsNullOrEmpty(dropID))
            {
                logger.Warn("DropCancelled: DropID is null");
                return;
            }
            DropSetManager.Instance.CancelDropSet(dropID);
        }

        /// <summary>
        /// The unmounted item is removed from the cache before its parent folder is refreshed, so
        /// the redrawn view no longer shows it. For example, an item path of \Phone\DCIM refreshes
        /// \Phone.
        /// </summary>
        private void Proxy_DeviceUnmountedEvent(object sender, DeviceUnmountedEventArgs e)
        {
            string path = GetNamespacePath(e.ItemPath);
            if (string.IsNullOrEmpty(path))
            {
                logger.Warn("DeviceUnmounted: Item path is null");
                return;
            }

            DriveCache.Instance.UncacheItemAtPath(path);
            RefreshDirectoryPath(System.IO.Path.GetDirectoryName(path));
        }

        /// <summary>
        /// Both paths are required. An empty or null Error string means the proxy completed the
        /// move, and any other value is treated as the failure reason.
        /// </summary>
        private void Proxy_ItemMoved(object sender, ItemMovedEventArgs e)
        {
            string from = GetNamespacePath(e.FromPath);
            string to = GetNamespacePath(e.ToPath);
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
            {
                logger.Warn("ItemMoved: Item path is null");
                return;
            }

            if (string.IsNullOrEmpty(e.Error))
            {
                DidMoveItem(from, to);
            }
            else
            {
                DidNotMoveItem(from, to, e.Error);
            }
        }

        /// <summary>
        /// Follows the same pattern as the move handler: a success only logs, while a failure
        /// rebuilds the item at its old path.
        /// </summary>
        private void Proxy_ItemRenamed(object sender, ItemRenamedEventArgs e)
        {
            string path = GetNamespacePath(e.ItemPath);
            string newPath = GetNamespacePath(e.NewItemPath);
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(newPath))
            {
                logger.Warn("ItemRenamed: Item path is null");
                return;
            }

            if (string.IsNullOrEmpty(e.Error))
            {
                DidRenameItem(path, newPath);
            }
            else
            {
                DidNotRenameItem(path, newPath, e.Error);
            }
        }

        /// <summary>
        /// On success, the returned FileMetadata is handed on so a created folder can take the
        /// permission the proxy reports.
        /// </summary>
        private void Proxy_ItemCreated(object sender, ItemCreatedEventArgs e)
        {
            string path = GetNamespacePath(e.ItemPath);
            if (string.IsNullOrEmpty(path))
            {
                logger.Warn("ItemCreated: Item path is null");
                return;
            }

            if (string.IsNullOrEmpty(e.Error))
            {
                DidCreateItem(path, e.FileMetadata);
            }
            else
            {
                DidNotCreateItem(path, e.Error);
            }
        }

        private void Proxy_ItemDeleted(object sender, ItemDeletedEventArgs e)
        {
            string path = GetNamespacePath(e.ItemPath);
            if (string.IsNullOrEmpty(path))
            {
                logger.Warn("ItemDeleted: Item path is null");
                return;
            }

            if (string.IsNullOrEmpty(e.Error))
            {
                DidDeleteItem(path);
            }
            else
            {
                DidNotDeleteItem(path, e.Error);
            }
        }

        /// <summary>
        /// Refreshes the reported path itself as a directory, not its parent.
        /// </summary>
        private void Proxy_ItemUpdated(object sender, ItemUpdatedEventArgs e)
        {
			string path = GetNamespacePath(e.ItemPath);
	        if (string.IsNullOrEmpty(path)) {
	            logger.Warn("ItemChanged: Item path is null");
	            return;
	        }
	        
	        RefreshDirectoryPath(path);
        }
        
        private void Proxy_IconReady(object sender, IconReadyEventArgs e)
		{
			// Unlike the other handlers, this one uses e.ItemPath as given, without
			// GetNamespacePath.
			if (string.IsNullOrEmpty(e.ItemPath) || string.IsNullOrEmpty(e.IconPath)) {
                logger.Warn("Failed to refresh icon due to missing either item path or icon path");
				return;
			}

			DriveFile file = DriveCache.Instance.FileAtPath(e.ItemPath);
			if (file == null) {
                logger.Warn("Failed to refresh icon at path {0} due to missing file object", e.ItemPath);
				return;
			}

			// trigger icon cache invalidation
			file.thumbnailPath = e.IconPath;
			// 1000 ticks is 0.1 ms. The value only has to differ from the previous timestamp so
			// the icon no longer matches its earlier cached state.
			file.thumbnailModified = new DateTime(file.thumbnailModified.Ticks + 1000);
			
			// manually trigger refresh on the file
			Refresher refresher = RefreshManager.Instance.RefresherAtPath(e.ItemPath);
			
	        if (refresher == null) {
                logger.Warn("Failed to refresh icon at path {0} due to internal error", e.ItemPath);
	            return;
	        }
	        
	        // The refresh is queued on the item's refresher rather than redrawing the parent
	        // folder.
	        refresher.QueueRefresh();
		}
        #endregion

        // update thumbnails for UI update; skip sorting etc
		public void RefreshThumbnailAtDirectoryPath(string path)
		{
            // The raw path is logged before mapping. The lookup and refresh then match
            // RefreshDirectoryPath.
            logger.Debug("Refresh thumbnails at directory ({0})", path);
			path = GetNamespacePath(path);
		    DriveFolder folder = DriveCache.Instance.FolderAtPath(path);
            if (folder != null)
            {
                folder.RefreshView();
            }
            else
            {
                logger.Warn("Failed to refresh non-existing directory ({0})", path);
            }
		}

        #region CLI API

        /// <summary>
        /// The CLI methods below call the proxy directly and return whatever it returns. Results of
        /// rename, delete, create and move come back later through the event handlers above.
        /// </summary>
        public FileMetadata[] GetItems(string path)
		{
            return proxy.ContentsOfDirectory(GetProxyPath(path));
        }
		
        public FileMetadata GetItem(string path)
		{
			return proxy.AttributesOfItem(GetProxyPath(path));
		}
		
        public string GetThumbnail(string path)
        {
			return proxy.GetThumbnail(GetProxyPath(path));
		}

        public string GetMountPath(string path)
        {
            return proxy.GetMountPath(GetProxyPath(path));
        }

        /// <summary>
        /// The whole array is mapped in one call and passed on as-is.
        /// </summary>
        public void SetDragDropPaths(string[] paths)
        {
            proxy.SetDragDropPaths(GetProxyPaths(paths));
        }

        public void SetOpenPaths(string[] paths)
        {
            proxy.SetOpenPaths(GetProxyPaths(paths));
        }

		public void RenameItem(string path, string newPath)
		{
            logger.Debug("Rename item ({0}) to ({1})", path, newPath);
			proxy.RenameItem(GetProxyPath(path), GetProxyPath(newPath));
		}
		
		public void DeleteItem(string path)
		{
            logger.Debug("Delete item ({0})", path);
			proxy.DeleteItem(GetProxyPath(path));
		}
		
		public void CreateItem(string path, FileMetadata metadata)
		{
            logger.Debug("Create item ({0})", path);
			proxy.CreateItem(GetProxyPath(path), metadata);
        }

        /// <summary>
        /// dryRun defaults to true, so a call without the third argument asks the proxy for a dry
        /// run. from and to are passed on without GetProxyPath.
        /// </summary>
        public void MoveItem(string from, string to, bool dryRun = true)
		{
            logger.Debug("Move item ({0}) to ({1})", from, to);
			proxy.MoveItem(from, to, dryRun);
        }

        public void DropStart(string deviceName, string dropID)
        {
            logger.Debug("Drop started for device ({0}), dropID ({1})", deviceName, dropID);
            proxy.DropStart(deviceName, dropID);
        }

        public void DropUpdate(string deviceName, string dropID, long itemsCount, int progress)
        {
            // In an unchecked context the long-to-uint cast keeps only the low 32 bits. For
            // example, 5,000,000,000 becomes 705,032,704, and -1 becomes 4,294,967,295.
            proxy.DropUpdate(deviceName, dropID, (uint)itemsCount, progress);
        }

        public void DropEnd(string deviceName, string dropID)
        {
            logger.Debug("Drop ended for device ({0}), dropID ({1})", deviceName, dropID);
            // The third argument is always an empty string here.
            proxy.DropEnd(deviceName, dropID, string.Empty);
        }


        #endregion

        #region Helper
		
        /// <summary>
        /// Together with GetNamespacePath and GetProxyPaths, this is the single point where proxy
        /// and namespace path forms would be converted. Today it returns its argument, null
        /// included.
        /// </summary>
        string GetProxyPath(string path)
        {
            return path;
        }

        string GetNamespacePath(string path)
        {
            return path;
        }

        string[] GetProxyPaths(string[] paths)
        {
            return paths;
        }

        #endregion

        #region async actions
        /// <summary>
        /// Logs with the instance hash code so messages can be grouped by DriveBrowser object.
        /// </summary>
        void RefreshDirectoryPath(string path)
        {
            logger.Debug("{1}-Refresh directory ({0})", path, this.GetHashCode());
            path = GetNamespacePath(path);
            DriveFolder folder = DriveCache.Instance.FolderAtPath(path);
            if (folder != null)
            {
                folder.RefreshView();
            }
            else
            {
                logger.Warn("{1}-Failed to refresh non-existing directory ({0})", path, this.GetHashCode());
            }
        }

        /// <summary>
        /// A successful rename only logs and changes no cache entry here.
        /// </summary>
        void DidRenameItem(string path, string newPath)
        {
            logger.Debug("Did rename item ({0}) to ({1})", path, newPath);
        }

        /// <summary>
        /// Reverses a failed rename by rebuilding, at the old path, the item currently cached under
        /// newPath, and placing it back in the parent folder.
        /// </summary>
        void DidNotRenameItem(string path, string newPath, string reason)
        {
            logger.Warn("Did not rename item ({0}) to ({1}) due to {2}", path, newPath, reason);

            bool handled = true;
            string parentPath = System.IO.Path.GetDirectoryName(path);
            DriveFolder folder = DriveCache.Instance.FolderAtPath(parentPath);
            NSEItem item = DriveCache.Instance.ItemAtPath(newPath);
            if (item is DriveFile)
            {
                DriveFile file = (DriveFile)item;
                // The old object is deleted first, and its properties are read afterwards from the
                // same reference to seed the replacement.
                file.Delete();
                string icon = file.thumbnailPath;
                FilesystemPermission permission = file.permission;
                DateTime modified = file.modified;
                long size = file.size;

                // Thumbnail, permission, modified time and size are copied to the new file. For
                // folders, only permission and modified time are copied.
                file = new DriveFile(path);
                file.thumbnailPath = icon;
                file.permission = permission;
                file.modified = modified;
                file.size = size;
                if (folder != null)
                {
                    folder.AddChild(file);
                }
                // The cache entry moves from newPath to the rebuilt object's fullPath, so later
                // lookups by the old path find it.
                DriveCache.Instance.UncacheFileAtPath(newPath);
                DriveCache.Instance.CacheFileAtPath(file.fullPath, file);
            }
            else if (item is DriveFolder)
            {
                DriveFolder subfolder = (DriveFolder)item;
                subfolder.Delete();
                FilesystemPermission permission = subfolder.permission;
                DateTime modified = subfolder.modified;

                subfolder = new DriveFolder(path);
                subfolder.permission = permission;
                subfolder.modified = modified;
                if (folder != null)
                {
                    folder.AddChild(subfolder);
                }
                DriveCache.Instance.UncacheFolderAtPath(newPath);
                DriveCache.Instance.CacheFolderAtPath(subfolder.fullPath, subfolder);
            }
            else
            {
                // If nothing is cached under newPath, there is no view refresh and no user
                // notification; only the warning above is logged.
                handled = false;
            }

            if (handled)
            {
                // immediately update view
                if (folder != null)
                {
                    // Redraws the parent only when it is cached. The rename error is shown either
                    // way.
                    folder.RefreshView();
                }

                // alert user
                NotificationManager.Instance.ShowRenameError(path, reason);
            }
        }

        void DidDeleteItem(string path)
        {
            logger.Debug("Did delete item ({0})", path);
            // The cache entry is dropped only after the proxy confirms the delete.
            DriveCache.Instance.UncacheItemAtPath(path);
        }

        void DidNotDeleteItem(string path, string reason)
        {
            // A failed delete only logs and restores nothing in the cache.
            logger.Warn("Did not delete item ({0}) due to {1}", path, reason);
        }

        void DidCreateItem(string path, FileMetadata metadata)
        {
            logger.Debug("Did create item ({0}) {1}", path, metadata);
			// Only a cached folder takes the permission the service gave it; a file, or nothing
			// cached at path, is left as it is.
			var item = DriveCache.Instance.ItemAtPath(path);
            if (!(item is DriveFolder))
            {
                return;
            }
            else // item is DriveFolder
            {
                DriveFolder folder = (DriveFolder)item;
                // Overwrites any permission set when the folder was cached.
                folder.permission = metadata.Permission;
            }
        }

        void DidNotCreateItem(string path, string reason)
        {
            logger.Warn("Did not create item ({0}) due to {1}", path, reason);
			// Only a failed folder creation is undone and reported. A failed file creation leaves
			// the optimistic item in place. With nothing cached at path, the error is still reported.
			var item = DriveCache.Instance.ItemAtPath(path);
            if (item is DriveFile)
            {
                return;
            }
            else // item is DriveFolder, or nothing is cached at path
            {
                // The null-conditional skips Delete when nothing is cached at path, but uncaching
                // and the notification still run.
                item?.Delete();
                DriveCache.Instance.UncacheItemAtPath(path);
                NotificationManager.Instance.ShowNewFolderError(path, reason);
            }
        }

        void DidMoveItem(string from, string to)
        {
            logger.Debug("Did move item ({0}) to ({1})", from, to);
            // Only the source entry is removed. Whatever is cached at the destination stays.
            DriveCache.Instance.UncacheItemAtPath(from);
        }

        void DidNotMoveItem(string from, string to, string reason)
        {
            logger.Warn("Did not move item ({0}) to ({1}) due to {2}", from, to, reason);
            // cancel item's from-to record and remove optimistic ui update, if it is still cached
            DriveCache.Instance.ItemAtPath(to)?.Delete();
            // Runs even when nothing was cached at the destination, after which the user is shown
            // the move error for the source path.
            DriveCache.Instance.UncacheItemAtPath(to);
            NotificationManager.Instance.ShowMoveError(from, reason);
        }
        #endregion
    }
}
