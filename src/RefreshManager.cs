/*
 * Hands out one Refresher per parent directory from a process-wide singleton, so refresh requests
 * for files in the same folder are coalesced by a shared Refresher. The singleton is created on
 * first use with double-checked locking. Refreshers are created on demand under a lock on the
 * dictionary, and each one's action asks DriveBrowser to refresh thumbnails for its directory.
 */
using System;
using NLog;
using static Tinker.Kit.Util;
using System.Collections.Generic;
using Tinker.Kit;
using System.IO;

namespace Tinker.AirMount
{
    public class RefreshManager
    {
        private static readonly object instanceLock = new object();

        private static RefreshManager instance;
        public static RefreshManager Instance
        {
            get
            {
                if (instance == null) 
                    lock (instanceLock)
                        if (instance == null)
                            instance = new RefreshManager();
                return instance;
            }
        }

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(RefreshManager).Name + LibraryInfo.LibVersion);

        /// <summary>
        /// Keyed by parent directory path; every access locks the dictionary itself.
        /// </summary>
        private Dictionary<string, Refresher> refreshers = new Dictionary<string, Refresher>();

        private RefreshManager()
        {
        }

        /// <summary>
        /// Create or retrieve the Refresher for the path.
        /// </summary>
        public Refresher RefresherAtPath(string path)
        {
            try
            {
                // The key is the parent, so for "C:\docs\a.txt" the key is "C:\docs" and every
                // file there shares one Refresher; a root or null path has no parent and yields
                // null.
                string parent = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(parent)) return null;
                Refresher refresher = null;
                lock (refreshers)
                {
                    refreshers.TryGetValue(parent, out refresher);
                    if (refresher == null)
                    {
                        refresher = new Refresher(parent, Refresher.WATCHDOG_TIMEOUT, Refresher.MAX_COUNTER, 
                                (string rp) => {
                                    DriveBrowser.Instance.RefreshThumbnailAtDirectoryPath(rp);
                                });
                        refreshers.Set(parent, refresher);
                    }
                }
                return refresher;
            }
            catch (Exception e)
            {
                // Path parsing errors are logged as warnings and end in null, the same result as a
                // path without a parent.
                logger.Warn("Problem getting refresher at path ({0}) due to {1}", path, e.Message);
            }
            return null;
        }
    }

}
