/*
 * Keeps one process-wide cache that maps path strings to DriveFolder and DriveFile objects in two
 * separate dictionaries, each guarded by a lock on the dictionary itself. Every read, write and
 * removal does nothing for a null or empty path, and null objects are never cached. ItemAtPath and
 * UncacheItemAtPath try the file dictionary first and fall back to folders.
 */
using System.Collections.Generic;

using Tinker.Kit;

using LogicNP.EZNamespaceExtensions;

namespace Tinker.AirMount
{
    public class DriveCache
    {
        #region properties

        static readonly object instanceLock = new object();
        static DriveCache instance;
        /// <summary>
        /// The outer null check skips the lock once the instance exists; the inner check stops two
        /// threads that both saw null from each creating a cache.
        /// </summary>
        public static DriveCache Instance
        {
            get
            {
                if (instance is null)
                    lock (instanceLock)
                        if (instance is null)
                            instance = new DriveCache();
                return instance;
            }
        }

        Dictionary<string, DriveFolder> folders;
        Dictionary<string, DriveFile> files;
        #endregion

        #region construction & destruction

        /// <summary>
        /// The constructor is private, so Instance is the only way to get a cache.
        /// </summary>
        DriveCache()
        {
            folders = new Dictionary<string, DriveFolder>();
            files = new Dictionary<string, DriveFile>();
        }

        #endregion

        #region operations
        public DriveFolder FolderAtPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            // Files and folders use different locks, so work on one dictionary never waits on the
            // other.
            lock (folders)
            {
                DriveFolder folder = null;
                folders.TryGetValue(path, out folder);
                return folder;
            }
        }
        public DriveFile FileAtPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            lock (files)
            {
                DriveFile file = null;
                files.TryGetValue(path, out file);
                return file;
            }
        }

        public NSEItem ItemAtPath(string path)
        {
            DriveFile file = FileAtPath(path);
            // A file wins when both dictionaries hold the path, so a folder cached under the same
            // path is hidden here.
            return (NSEItem) file ?? FolderAtPath(path);
        }

        public bool UncacheItemAtPath(string path)
        {
            // This short-circuits: when a file is removed, a folder under the same path stays
            // cached.
            return UncacheFileAtPath(path) || UncacheFolderAtPath(path);
        }
        public void CacheFolderAtPath(string path, DriveFolder folder)
        {
            if (string.IsNullOrEmpty(path) || folder is null)
                return;

            lock (folders)
                folders.Set(path, folder);
        }

        public void CacheFileAtPath(string path, DriveFile file)
        {
            if (string.IsNullOrEmpty(path) || file is null)
                return;

            lock (files)
                files.Set(path, file);
        }

        public bool UncacheFolderAtPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            lock (folders)
                return folders.Remove(path);
        }

        public bool UncacheFileAtPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            lock (files)
                return files.Remove(path);
        }

        public void EmptyCache()
        {
            lock (folders)
                folders.Clear();

            lock (files)
                files.Clear();
        }
        #endregion
    }
}
