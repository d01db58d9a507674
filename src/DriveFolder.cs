/*
 * Presents a remote drive as a folder in Windows Explorer by building a shell namespace extension
 * on the EZNamespaceExtensions library, with each item backed by a copy under a local mount path.
 * Folder and file objects are shared through DriveCache, keyed by virtual path. They are created
 * or refreshed from DriveBrowser metadata when Explorer enumerates children, resolves a name or
 * restores a serialized item. For drag and drop, GetDataObject publishes local mirror paths as a
 * file drop and virtual paths in a custom format. DetermineDragDropMode reads that custom format
 * to choose a move within one device, a copy across devices, or a copy of external files into the
 * mirror with progress tracked in a DropSet. Rename, delete, copy and new-folder actions call
 * DriveBrowser first, then update the cache and refresh the view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using LogicNP.EZNamespaceExtensions;
using NLog;
using NLog.Config;
using NLog.Targets;
using Tinker.Kit;


namespace Tinker.AirMount
{
    /// <summary>
    /// Fixed COM class identifier under which the Register and Unregister hooks below record this
    /// extension; a different value would register a different extension.
    /// </summary>
    [Guid("476D9850-58EE-42DB-B3B1-2A2943BAE2DD")]
    public class DriveFolder : NSEFolder
    {
        /// <summary>
        /// Result of DetermineDragDropMode. DragDrop picks a handler from it, and
        /// DetermineDragDropEffectByMode turns the first value into Move and the other two into
        /// Copy.
        /// </summary>
        enum DragDropModes {
            WithinNamespaceWithinDevice = 0,
            WithinNamespaceButAcrossDevices = 1,
            BeyondNamespace = 2
        };

        /// <summary>
        /// One logger shared by every instance. The static constructor creates it before
        /// SetupLogger runs, because SetupLogger writes to it.
        /// </summary>
        private static Logger   logger;
        /// <summary>
        /// Guards SetupLogger so the NLog configuration is built once; the static constructor sets
        /// it to false and then calls SetupLogger immediately.
        /// </summary>
        private static bool     setupLogger;
        /// <summary>
        /// Virtual path with backslash separators, where "\\" is the root. It is also the key under
        /// which this object sits in DriveCache, so any change to it must be matched by an uncache
        /// and recache, as OnChangeName does.
        /// </summary>
        internal string         fullPath; // Has to be internal so DriveFile can access
        internal string         deviceName; // Has to be internal so DriveFile can access
        /// <summary>
        /// Last path segment. It is shown as the display name, written by Serialize and used for
        /// Name sorting.
        /// </summary>
        internal string         name;
        /// <summary>
        /// Only the three-argument constructor, GetChildren and serialization set this; the other
        /// constructors leave it at the default DateTime value.
        /// </summary>
        internal DateTime       modified;
        /// <summary>
        /// Permission bit flags, 0 until set from metadata. They decide shell attributes, menu
        /// entries and whether drops are accepted.
        /// </summary>
        internal FilesystemPermission   permission;
        /// <summary>
        /// Written by Serialize and restored by DeserializeChild; GetMirrorPath computes the local
        /// path from fullPath and does not read this field.
        /// </summary>
        internal string                 mirrorPath;
        /// <summary>
        /// Built once by the static constructor and returned to every instance by GetColumns.
        /// Positions 0 to 3 in this array are the column indices used by the index lists, CompareTo
        /// and GetColumnValueEx.
        /// </summary>
        internal static ShellColumn[]   columns;


        #region Registration for EZNamespaceExtensions

        // Register the namespace extension
        [ComRegisterFunction()]
        static void Register( Type type )
        {
            // Called by COM registration of the assembly; hands the type to the library, which
            // writes the registration for the namespace extension.
            NSEFolder.RegisterExtension( typeof( DriveFolder ) );
        }

        // Unregister the namespace extension
        [ComUnregisterFunction()]
        static void Unregister( Type type )
        {
            // Called by COM unregistration; mirrors Register so the library removes what it wrote.
            NSEFolder.UnregisterExtension( typeof( DriveFolder ) );
        }

        #endregion

        #region Logging

        /// <summary>
        /// Builds a process-wide NLog configuration with one asynchronous rolling-file target and
        /// makes it current.
        /// </summary>
        private static void SetupLogger()
        {
            // A second call is a no-op, so the configuration is never rebuilt and replaced while
            // the process runs.
            if (DriveFolder.setupLogger)
                return;

            // The flag is set before any configuration work, so a later call returns early even if
            // building the configuration throws part-way.
            DriveFolder.setupLogger = true;

            var config  =   new LoggingConfiguration();

            // Target where to log to: File
            var logfile = new FileTarget(Constants.FILE_LOGGER_NAME)
                { FileName = @"${specialfolder:folder=ApplicationData}/AirMount/logs/AirMountDrive.log" };
            // Each entry holds an ISO-style timestamp with milliseconds, the level, the logger
            // name, the message and the full exception text when one is attached.
            logfile.Layout = @"${date:format=yyyy\\-MM\\-dd\\THH\:mm\:ss.fff} [${level}] [${logger}] ${message} ${exception:format=tostring}";
            logfile.ArchiveFileName = @"${specialfolder:folder=ApplicationData}/AirMount/logs/AirMountDrive.{#}.log";
            // Once the live file passes 1048576 bytes (1 MB), it is archived. Archive names use
            // date-and-sequence numbering, and at most 7 archives are kept.
            logfile.ArchiveAboveSize = 1048576;
            logfile.ArchiveNumbering = ArchiveNumberingMode.DateAndSequence;
            logfile.MaxArchiveFiles = 7;
            // ConcurrentWrites together with KeepFileOpen false lets several processes that load
            // this library append to the same file, at the cost of reopening it for each write.
            logfile.ConcurrentWrites = true;
            logfile.KeepFileOpen = false;
            // Writes are queued and flushed on a background thread. With a queue limit of 5000 and
            // the Grow overflow action, a burst beyond 5000 entries enlarges the queue instead of
            // dropping entries or blocking callers.
            var wrapper     =   new NLog.Targets.Wrappers.AsyncTargetWrapper(logfile, 5000,
                NLog.Targets.Wrappers.AsyncTargetWrapperOverflowAction.Grow);
            config.AddTarget("logfile", wrapper);

            // Rules for mapping loggers to targets
            var rule1   = new LoggingRule("*", LogLevel.Info, wrapper);
            config.LoggingRules.Add(rule1);

            // Apply config           
            LogManager.Configuration = config;

            // The first entry in each new configuration records the library version, which also
            // appears in the logger name.
            logger.Info("DLL version: {0}", LibraryInfo.LibVersion);
        }
        #endregion

        /// <summary>
        /// Runs once per AppDomain before any instance or static member is used. It sets up logging
        /// and the column definitions every folder shares, and the logger must be assigned before
        /// SetupLogger is called.
        /// </summary>
        static DriveFolder()
        {
            // The logger name is the class name with the version string appended, so entries from
            // different builds can be told apart in one file.
            logger          = LogManager.GetLogger(typeof(DriveFolder).Name + LibraryInfo.LibVersion);
            DriveFolder.setupLogger   = false;

            DriveFolder.SetupLogger();
            ShellColumn nameColumn                  = new ShellColumn("Name");
            // All four columns use this one format identifier and differ only in
            // PropertyIdentifier; the pair identifies the shell property each column represents.
            nameColumn.FormatIdentifier             = new Guid("b725f130-47ef-101a-a5f1-02608c9eebac");
            nameColumn.PropertyIdentifier           = 10;
            nameColumn.Width                        = 160;

            ShellColumn sizeColumn                  = new ShellColumn("Size");
            sizeColumn.FormatIdentifier             = new Guid("b725f130-47ef-101a-a5f1-02608c9eebac");
            sizeColumn.PropertyIdentifier           = 12;
            sizeColumn.Width                        = 20;

            ShellColumn typeColumn                  = new ShellColumn("Type");
            typeColumn.FormatIdentifier             = new Guid("b725f130-47ef-101a-a5f1-02608c9eebac");
            typeColumn.PropertyIdentifier           = 4;
            typeColumn.Width                        = 64;

            ShellColumn modifiedColumn              = new ShellColumn("Date Modified");
            modifiedColumn.FormatIdentifier         = new Guid("b725f130-47ef-101a-a5f1-02608c9eebac");
            modifiedColumn.PropertyIdentifier       = 14;
            modifiedColumn.Width                    = 24;

            // Array order fixes the indices: 0 Name, 1 Size, 2 Type, 3 Date Modified. Reordering
            // it changes the meaning of every numeric column index in this class.
            DriveFolder.columns   = new ShellColumn[] { nameColumn, sizeColumn, typeColumn, modifiedColumn };
        }

        /// <summary>
        /// Parameterless form represents the root "\\" with an empty name; deviceName and modified
        /// stay at their defaults.
        /// </summary>
        public DriveFolder()
        {
            this.fullPath   = "\\";
            this.name       = string.Empty;
        }

        /// <summary>
        /// The name is the last segment of the path, for example "\\dev\\docs" gives "docs";
        /// deviceName and modified are not set.
        /// </summary>
        public DriveFolder(string path)
        {
            this.fullPath   = path;
            this.name       = System.IO.Path.GetFileName(path);
        }

        public DriveFolder(string parentFolder, string name, DateTime modified)
        {
            // Parent "\\dev" and name "docs" combine to "\\dev\\docs".
            this.fullPath     =   System.IO.Path.Combine(parentFolder, name);
            // The device name is the first component of the folder's own path, so a device
            // folder names itself. The two other constructors leave deviceName null.
            this.deviceName   =   this.fullPath.FirstPathComponent();
            this.name         =   name;
            this.modified   =   modified;
        }

        /// <summary>
        /// Indices into columns: Name, Type and Date Modified; Size (index 1) is left out, which
        /// matches GetColumnValueEx returning no value for it.
        /// </summary>
        public override int[]   GetXPTaskPaneColumnIndices()
        {
            //  What columns should be shown to the left in XP
            return new int[] { 0, 2, 3 };
        }

        /// <summary>
        /// Tile view shows only Type (2) and Date Modified (3).
        /// </summary>
        public override int[]   GetTileViewColumnIndices()
        {
            //  What columns to be shown in tile view
            return new int[] { 2, 3 };
        }

        /// <summary>
        /// Same column set as the XP task pane: Name, Type and Date Modified.
        /// </summary>
        public override int[]   GetPreviewDetailsColumnIndices()
        {
            //  What columns are shown in preview/details pane
            return new int[] { 0, 2, 3 };
        }

        /// <summary>
        /// Declares two places where the extension appears. Both share the root name, icon and
        /// tooltip. The first is a plain browsable folder under the namespace root. The second is a
        /// shell folder bound to FILE_SYSTEM_FOLDER_PATH and flagged FileSystem and
        /// FileSysAncestor, so the shell handles it as a file-system location.
        /// </summary>
        public override NSETargetInfo[]   GetNSETargetInfoEx()
        {
            var     normal  =   new NSETargetInfo(Constants.ROOT_FOLDER_NAME, NSETarget.NamespaceRootFolder,
                                                  NSEItemAttributes.HasSubFolder | NSEItemAttributes.Folder | NSEItemAttributes.Browsable)
                                   {
                                        IconFile        =   Constants.ROOT_FOLDER_ICON_PATH,
                                        IconIndex       =   0,
                                        InfoTip         =   Constants.ROOT_FOLDER_NAME
                                   };
            var     fsMount =    new NSETargetInfo(Constants.ROOT_FOLDER_NAME, NSETarget.ShellFolderFromPath,
                                                  NSEItemAttributes.HasSubFolder | NSEItemAttributes.FileSystem | NSEItemAttributes.Folder |
                                                  NSEItemAttributes.FileSysAncestor | NSEItemAttributes.Browsable)
                                 {
                                        IconFile        =   Constants.ROOT_FOLDER_ICON_PATH,
                                        IconIndex       =   0,
                                        InfoTip         =   Constants.ROOT_FOLDER_NAME,
                                        FileSystemFolder=   Constants.FILE_SYSTEM_FOLDER_PATH
                                    };

            return new NSETargetInfo[] { normal, fsMount };
        }

        /// <summary>
        /// Builds attributes from this folder's permission instead of the incoming value; only the
        /// HasSubFolder bit of the incoming attributes is carried through.
        /// </summary>
        public override NSEItemAttributes GetAttributes(NSEItemAttributes attributes)
        {
            NSEItemAttributes attribs = NSEItemAttributes.Browsable | NSEItemAttributes.FileSysAncestor |
                                        NSEItemAttributes.Folder | NSEItemAttributes.FileSystem;

            if ((attributes & NSEItemAttributes.HasSubFolder) != 0)
            {
                attribs |= NSEItemAttributes.HasSubFolder;
            }

            // ReadOnly is chosen only when the permission equals READ_ONLY exactly. Any other
            // value has its DELETE, RENAME and write bits tested one by one, and either write bit
            // makes the folder a drop target.
            if (this.permission == FilesystemPermission.READ_ONLY)
                attribs |= NSEItemAttributes.ReadOnly;
            else
            {
                if ((this.permission & FilesystemPermission.DELETE) == FilesystemPermission.DELETE)
                    attribs |= NSEItemAttributes.CanDelete;

                if ((this.permission & FilesystemPermission.RENAME) == FilesystemPermission.RENAME)
                    attribs |= NSEItemAttributes.CanRename;

                if ((this.permission & FilesystemPermission.WRITE_FOLDERS) == FilesystemPermission.WRITE_FOLDERS)
                    attribs |= NSEItemAttributes.DropTarget;

                // Only file-write permission adds Storage; folder-write permission alone gives
                // DropTarget without it.
                if ((this.permission & FilesystemPermission.WRITE_FILES) == FilesystemPermission.WRITE_FILES)
                    attribs |= NSEItemAttributes.DropTarget | NSEItemAttributes.Storage;
            }

            // Only folders whose path splits into more than one component get CanCopy, so the root
            // and any single-component path, such as a device folder built by the three-argument
            // constructor, cannot be copied.
            if (!this.fullPath.Equals("\\") && this.fullPath.PathComponents().Length > 1)
                attribs |= NSEItemAttributes.CanCopy;

            return attribs;
        }

        /// <summary>
        /// Every instance returns the same shared array, so changing a column here changes it for
        /// all folders.
        /// </summary>
        public override ShellColumn[] GetColumns()
        {
            return DriveFolder.columns;
        }

        #region Serialization

        /// <summary>
        /// Record layout: version byte 1, a type byte, name, modified as ticks, permission widened
        /// to Int64, then the mirror path. DeserializeChild reads folder records back in exactly
        /// this order.
        /// </summary>
        public override void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)1);  // Version

            writer.Write((byte)Constants.FOLDER_TYPE);
            writer.Write(this.name);  
            writer.Write(this.modified.Ticks);
            writer.Write((long)this.permission);
            // A null mirror path is written as an empty string, because BinaryWriter cannot write
            // a null string. It therefore comes back as empty, not null.
            writer.Write(string.IsNullOrEmpty(this.mirrorPath) ? string.Empty : this.mirrorPath);
        }

        /// <summary>
        /// Rebuilds a child of this folder from its serialized record. It prefers the instance
        /// already in DriveCache so Explorer and the cache share one object, and overwrites only
        /// the fields carried in the record.
        /// </summary>
        public override NSEItem DeserializeChild(BinaryReader reader)
        {
            // A record with any other version returns null before the type byte is read, so the
            // rest of the stream is left unread.
            if (reader.ReadByte() != 1)  // Version
                return null;

            byte        type    =   reader.ReadByte();
            string      name    =   reader.ReadString();

            // File records carry six values after the name, in this order: modified ticks,
            // thumbnail-modified ticks, size, permission, thumbnail path and mirror path. A writer
            // of file records has to produce exactly this order.
            if (type == (byte)Constants.FILE_TYPE)
            {
                var     modified        =   new DateTime(reader.ReadInt64());
                var     thumbModified     =   new DateTime(reader.ReadInt64());
                long    fileSize    =   reader.ReadInt64();
                var     permission  =   (FilesystemPermission) reader.ReadInt64();
                var     thumbPath   =   reader.ReadString();
                var     mirrorPath  =   reader.ReadString();

                string  path        =   System.IO.Path.Combine(this.fullPath, name);
                // The child path is the combination of this folder's path and the recorded name,
                // so it must match the key used when the child was first cached.
                var     file        =   DriveCache.Instance.FileAtPath(path);

                if (file == null)
                {
                    // This can happen if the app end up being uninstalled and reinstalled again
                    DriveFolder.logger.Warn("DeserializeChild: Missing file object {0}. Will create a new one", path);

                    // A file rebuilt here gets the size and modified time from the record; the
                    // thumbnail and permission fields are applied just below, for cached and new
                    // objects alike.
                    file    =   new DriveFile(this.fullPath, name, fileSize, modified);
                    DriveCache.Instance.CacheFileAtPath(file.fullPath, file);
                }

                file.thumbnailModified   =   thumbModified;
                file.permission     =   permission;
                file.thumbnailPath  =   thumbPath;
                file.mirrorPath     =   mirrorPath;

                return file;
            }
            else if (type == (byte)Constants.FOLDER_TYPE)
            {
                var     modified    =   new DateTime(reader.ReadInt64());
                var     permission  =   (FilesystemPermission) reader.ReadInt64();
                string  mirrorPath  =   reader.ReadString();
                string  path        =   System.IO.Path.Combine(this.fullPath, name);
                var     folder      =   DriveCache.Instance.FolderAtPath(path);

                if (folder == null)
                {
                    // This can happen if the app end up being uninstalled and reinstalled again
                    DriveFolder.logger.Warn("DeserializeChild: Missing folder object {0}. Will create a new one", path);

                    folder  =   new DriveFolder(this.fullPath, name, modified);
                    DriveCache.Instance.CacheFolderAtPath(folder.fullPath, folder);
                }

                // For a cached folder only permission and mirrorPath are refreshed; its cached
                // modified time is kept even though the record carries one.
                folder.permission   =   permission;
                folder.mirrorPath   =   mirrorPath;

                return folder;
            }
            else
                return null;
        }
        #endregion

        /// <summary>
        /// Resolves a single name inside this folder. It checks DriveCache first and otherwise
        /// fetches metadata from DriveBrowser, caching the new folder or file before returning it.
        /// A failed lookup returns null.
        /// </summary>
        public override NSEItem   GetChildFromDisplayName(GetChildFromDisplayNameEventArgs e)
        {
            DriveFolder.logger.Debug("GetChildFromDisplayName: {0} {1} {2}", this.fullPath, e.DisplayName, e.AssumeChildExists);

            string  path    =   System.IO.Path.Combine(this.fullPath, e.DisplayName);

            var     item    =   DriveCache.Instance.ItemAtPath(path);
            if (item != null)
            {
                DriveFolder.logger.Debug("GetChildFromDisplayName: did get item at path ({0}) from cache ({1})",
                    path, DriveCache.Instance.GetHashCode());
                return item;
            }

            // The root caches itself under "\\" whenever it resolves a child, so later cache
            // lookups of the root path find this instance.
            if (this.fullPath.Equals("\\"))
                DriveCache.Instance.CacheFolderAtPath(this.fullPath, this);

            var     metadata    =   DriveBrowser.Instance.GetItem(path);
            if (metadata == null)
            {
                DriveFolder.logger.Error("GetChildFromDisplayName: Failed to get item ({0}) due to metadata is null", path);

                return null;
            }
            else
            if (metadata.IsDirectory)
            {
                // Folders created here get their modified time from the metadata, and permission
                // is copied right after caching; the same object is returned.
                var     folder    =   new DriveFolder(this.fullPath, e.DisplayName, metadata.ModificationDate); 
                DriveCache.Instance.CacheFolderAtPath(folder.fullPath, folder);
                folder.permission    =   metadata.Permission;

                return folder;
            }
            else
            {
                var     file    =   new DriveFile(this.fullPath, e.DisplayName, metadata.FileSize, metadata.ModificationDate);
                // A new file starts with its thumbnail time equal to its modification time.
                file.thumbnailModified   =   metadata.ModificationDate;
                DriveCache.Instance.CacheFileAtPath(file.fullPath, file);
                file.permission  =   metadata.Permission;

                return file;
            }
        }

        /// <summary>
        /// Lists this folder's children from DriveBrowser on every call. It reuses cached objects
        /// where present, refreshing their times and permission, and filters folders and
        /// non-folders by the requested ChildrenType bits.
        /// </summary>
        public override IEnumerable  GetChildren(GetChildrenEventArgs e)
        {
            DriveFolder.logger.Debug("GetChildren: {0}", this.fullPath);

            if (this.fullPath.Equals("\\"))
                DriveCache.Instance.CacheFolderAtPath(this.fullPath, this);

            var     items   =   new ArrayList();

            FileMetadata[]  contents  =   DriveBrowser.Instance.GetItems(this.fullPath);
			// A null or empty listing gives an empty list rather than null.
			if (contents == null  || contents.Length == 0)
				return items;

            foreach (var item in contents)
            {
                if (item.IsDirectory)
                {
                    if ((e.ChildrenType & ChildrenTypeConstants.NSECTF_FOLDERS) != 0)
                    {
                        // The child name is the last segment of the item's resource path after a
                        // trailing separator is trimmed, so a folder path ending in a separator
                        // still yields its own name.
                        var     name    =   item.WindowsResourcePath.PathByTrimmingTrailingSlash().LastPathComponent();
                        var     path    =   System.IO.Path.Combine(this.fullPath, name);
                        var     folder  =   DriveCache.Instance.FolderAtPath(path);

                        if (folder == null)
                        {
                            folder  =   new DriveFolder(this.fullPath, name, item.ModificationDate);
                
                            DriveCache.Instance.CacheFolderAtPath(folder.fullPath, folder);
                        }
                        else
                            folder.modified  =   item.ModificationDate;

                        folder.permission    =   item.Permission;

                        items.Add(folder);
                    }
                }
                else
                if ((e.ChildrenType & ChildrenTypeConstants.NSECTF_NONFOLDERS) != 0)
                {
                    var     name    =   item.WindowsResourcePath.PathByTrimmingTrailingSlash().LastPathComponent();
                    var     path    =   System.IO.Path.Combine(this.fullPath, name);
                    var     file    =   DriveCache.Instance.FileAtPath(path);

                    if (file == null)
                    {
                        file  =   new DriveFile(this.fullPath, name, item.FileSize, item.ModificationDate);
                        file.thumbnailModified  =   item.ModificationDate;
                        DriveCache.Instance.CacheFileAtPath(file.fullPath, file);
                    }
                    else
                        file.modified  =   item.ModificationDate;

                    file.permission    =   item.Permission;

                    items.Add(file);
                }
            }

            return items;
        }

        /// <summary>
        /// Describes this folder as a directory entry. Creation, last-access and last-write times
        /// all report modified, since no other times are kept.
        /// </summary>
        public override FileDescriptor GetFileDescriptor()
        {
            DriveFolder.logger.Debug("GetFileDescriptor: {0}", this.fullPath);

            return new FileDescriptor()
            {
                FileName        =   this.name,
                Attributes      =   FileAttributes.Directory | FileAttributes.Normal,
                CreationTime    =   this.modified,
                LastAccessTime  =   this.modified,
                LastWriteTime   =   this.modified
            };
        }

        /// <summary>
        /// Fills the data object for items leaving this folder. The file-drop format holds local
        /// mirror paths, and the custom VFILES format holds the matching virtual paths.
        /// DetermineDragDropMode and the in-namespace drop handlers read the virtual paths back.
        /// </summary>
        public override void  GetDataObject(GetDataObjectEventArgs e)
        {
            DriveFolder.logger.Debug("GetDataObject: ({0})", this.fullPath);

            // With no selected children the data object is left unfilled.
            if (e.Children.Length == 0)
                return;

            var     mirrorPaths =   new List<string>(e.Children.Length);
            var     vFilePaths  =   new List<string>();
            var     vFolderPaths    =   new List<string>();
            var     vFilePathToOpen =   new List<string>();
            string  mirrorPath, itemPath;

            foreach (var item in e.Children)
            {
                if (item is DriveFile)
                {
                    mirrorPath  =   (item as DriveFile).GetMirrorPath();
                    itemPath    =   (item as DriveFile).fullPath;

                    // Files are gathered so DriveBrowser can be told they are being opened;
                    // folders are gathered below for a mirroring request.
                    vFilePathToOpen.Add(itemPath);
                }
                else
                if (item is DriveFolder)
                {
                    mirrorPath  =   (item as DriveFolder).GetMirrorPath();
                    itemPath    =   (item as DriveFolder).fullPath;

                    vFolderPaths.Add(itemPath);
                }
                else
                    mirrorPath  =   itemPath    =   null;

                // Both lists grow together, so mirrorPaths[i] and vFilePaths[i] always describe
                // the same item.
                if (!string.IsNullOrEmpty(mirrorPath)  &&  !string.IsNullOrEmpty(itemPath))
                {
                    vFilePaths.Add(itemPath);

                    mirrorPaths.Add(mirrorPath);
                }
            }

            if (vFolderPaths.Count > 0)
            {
                // Tell drive app to do an immediate mirroring of these folders
                DriveBrowser.Instance.SetDragDropPaths(vFolderPaths.ToArray());
                // Blocks the calling thread for FOLDER_DRAG_DELAY_MS after the mirroring request
                // and before the paths are published in the data object.
                System.Threading.Thread.Sleep(Constants.FOLDER_DRAG_DELAY_MS);
            }

            // SetOpenPaths also blocks, for FILE_OPEN_DELAY_MS, so dragging both folders and files
            // waits for both delays in turn.
            if (vFilePathToOpen.Count > 0)
                this.SetOpenPaths(vFilePathToOpen);

            e.DataObject.PreferredDropEffect = DragDropEffects.Copy;
            e.DataObject.SetData(DataFormats.FileDrop, mirrorPaths.ToArray());
            // The virtual paths are stored as a List<string> object; every reader casts back with
            // "as List<string>" and treats a failed cast as absent.
            e.DataObject.SetData(DataFormats.GetFormat(Constants.VFILES_DATA_FORMAT).Name, vFilePaths);
            e.DataObject.SetHasFileData();
        }

        /// <summary>
        /// Classifies a drag using only the first virtual path. Its first component is compared
        /// ordinally, and so case-sensitively, with this folder's. For example, "\\devA\\x" dropped
        /// on "\\devA\\y" is within the device, while on "\\devB" it is across devices. No custom
        /// format, a non-list value or an empty list means the drag came from outside.
        /// </summary>
        private DragDropModes DetermineDragDropMode(NSEDragEventArgs e)
        {
            // DataObject might be set in GetDataObject above to contain list of virtual paths on AirMount.
            // If so, we assume the source is local vs. remote device by examining the first device name.
            string  dataFormat  =   DataFormats.GetFormat(Constants.VFILES_DATA_FORMAT).Name;

            if (e.Data.GetDataPresent(dataFormat))
            {
                var     virtualPaths    =   e.Data.GetData(dataFormat) as List<string>;

                if (virtualPaths != null  &&  virtualPaths.Count > 0)
                {
                    if (virtualPaths[0].FirstPathComponent().Equals(this.fullPath.FirstPathComponent(), StringComparison.Ordinal))
                        return DragDropModes.WithinNamespaceWithinDevice;

                    return DragDropModes.WithinNamespaceButAcrossDevices;
                }
            }

            return DragDropModes.BeyondNamespace;
        }

        /// <summary>
        /// Decides the drop effect. With both write permissions the effect depends only on the
        /// mode. Otherwise each dragged item is checked against the missing permission:
        /// in-namespace items by their cached type, external files by their attributes on disk.
        /// </summary>
        private DragDropEffects   DetermineDragDropEffect(NSEDragEventArgs e)
        {
            bool    supportsFolder  =   (this.permission & FilesystemPermission.WRITE_FOLDERS) == FilesystemPermission.WRITE_FOLDERS;
            bool    supportsFile    =   (this.permission & FilesystemPermission.WRITE_FILES) == FilesystemPermission.WRITE_FILES;

            if (supportsFolder && supportsFile)
                return DetermineDragDropEffectByMode(e);

            // DataObject might be set in GetDataObject above to contain list of virtual paths on AirMount.
            string  dataFormat  =   DataFormats.GetFormat(Constants.VFILES_DATA_FORMAT).Name;
            if (e.Data.GetDataPresent(dataFormat))
            {
                var     vPaths  =   e.Data.GetData(dataFormat) as List<string>;
                if (vPaths != null && vPaths.Count > 0)
                {
                    foreach (var vPath in vPaths)
                    {
                        var     metadata    =   DriveCache.Instance.ItemAtPath(vPath);

                        // Without folder writes, any dropped folder refuses the drop. Without
                        // file writes, any dropped file does. Paths that are not in the cache pass
                        // both checks.
                        if (!supportsFolder  &&  metadata is DriveFolder)
                            return DragDropEffects.None;

                        if (!supportsFile  &&  metadata is DriveFile)
                            return DragDropEffects.None;
                    }
                }

                return DetermineDragDropEffectByMode(e);
            }

            // Only the file-drop format is considered for external data; other formats refuse the
            // drop.
            object  data    =   e.Data.GetData(DataFormats.FileDrop);

            if (data == null)
            {
                DriveFolder.logger.Warn("DetermineDragDropEffect: Drag\\drop supports only file drop format");
                return DragDropEffects.None;
            }

            string[]    files   =   null;

            // Three shapes of file-drop data are accepted; the checks are not chained with else,
            // so a later matching shape would replace an earlier one.
            if (data is StringCollection)
            {
                files   =   new string[(data as StringCollection).Count];
                (data as StringCollection).CopyTo(files, 0);
            }
            if (data is string[])
                files   =   data as string[];
            if (data is List<string>)
                files   =   (data as List<string>).ToArray();

            // Any other shape leaves files null and refuses the drop.
            if (files == null)
            {
                DriveFolder.logger.Warn("DetermineDragDropEffect: No files to drop to {0}", this.fullPath);
                return DragDropEffects.None;
            }

            bool    isFolder;

            foreach (var file in files)
            {
                // Attributes are read from the local file system, so each dropped path is
                // classified by what is on disk, not by its name.
                isFolder    =   (System.IO.File.GetAttributes(file) & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory;

                if (!supportsFolder  &&  isFolder)
                    return DragDropEffects.None;

                if (!supportsFile  &&  !isFolder)
                    return DragDropEffects.None;
            }

            return DetermineDragDropEffectByMode(e);
        }

        /// <summary>
        /// Maps the mode to an effect: Move only when source and target are on the same device, and
        /// Copy in every other case.
        /// </summary>
        private DragDropEffects     DetermineDragDropEffectByMode(NSEDragEventArgs e)
        {
            switch (DetermineDragDropMode(e)) {
                case DragDropModes.WithinNamespaceWithinDevice:
                    return DragDropEffects.Move;

                case DragDropModes.WithinNamespaceButAcrossDevices:
                    return DragDropEffects.Copy;

                case DragDropModes.BeyondNamespace:
                default:
                    return DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// DragOver and DragEnter both recompute the effect, so permission and cache checks run
        /// again on every drag event.
        /// </summary>
        public override void DragOver(NSEDragEventArgs e)
        {
            e.Effect = DetermineDragDropEffect(e);
        }

        public override void DragEnter(NSEDragEventArgs e)
        {
            e.Effect    =   DetermineDragDropEffect(e);
        }

        /// <summary>
        /// Runs after items dragged out of this folder have been dropped elsewhere. Only when the
        /// drop was valid and the data asks for the source to be deleted, as in a move, does it
        /// delete each dragged DriveFile or DriveFolder, uncache its path and refresh once.
        /// </summary>
        public override void OnExternalDrop(NSEDragEventArgs e)
        {
            DriveFolder.logger.Debug("OnExternalDrop: {0}", this.fullPath);

            if (e.Data.DidValidDrop()  &&  e.Data.ShouldDeleteSource()) // Drag and Drop MOVE
            {
                DriveFolder.logger.Debug("Will delete items on external drop");

                bool    bDidChange  =   false;

                // Delete files from ourselves that where just Drag/Drop MOVED off us
                foreach (var item in e.Data.Children)
                {
                    if (item is DriveFile)
                    {
                        DriveFile   file    =   item as DriveFile;

                        file.Delete();
                        DriveCache.Instance.UncacheFileAtPath(file.fullPath);
                        bDidChange  =   true;
                    }
                    else
                    if (item is DriveFolder)
                    {
                        DriveFolder     folder  =   item as DriveFolder;

                        folder.Delete();
                        DriveCache.Instance.UncacheFolderAtPath(folder.fullPath);
                        bDidChange  =   true;
                    }
                }

                // The view is refreshed only if at least one item was removed.
                if (bDidChange) // Need to refresh Explorer window to remove the dropped folder
                    this.RefreshView();
            }
        }

        /// <summary>
        /// The mode is worked out again from the data at drop time, and the handler for that mode
        /// is called; Move-mode handling is the only one that moves items on the drive.
        /// </summary>
        public override void DragDrop(NSEDragEventArgs e)
        {
            DriveFolder.logger.Debug("DragDrop: Drop to ({0})", this.fullPath);

            switch (DetermineDragDropMode(e))
            {
                case DragDropModes.WithinNamespaceWithinDevice:
                    this.DragDropWithinNamespaceWithinDevice(e);
                    break;

                case DragDropModes.WithinNamespaceButAcrossDevices:
                    this.DragDropWithinNamespaceAcrossDevices(e);
                    break;

                case DragDropModes.BeyondNamespace:
                default:
                    this.DragDropBeyondNamespace(e);
                    break;
            };
        }
        #region Validation, Comparison, Properties

        public override bool IsValid()
        {
            DriveFolder.logger.Debug("IsValid: Folder ({0})", this.fullPath);
            // Every folder reports itself valid; the call is only logged.
            return true;
        }

        /// <summary>
        /// This folder orders before any item that is not a folder. Between folders, Name compares
        /// names and Date Modified compares times. Every other column counts as equal.
        /// </summary>
        public override int CompareTo(NSEItem otherItem, ShellColumn column)
        {
            if (!(otherItem is NSEFolder))
                return -1;

            var     folder  =   otherItem as DriveFolder;

            if (column.Index == 0)                              // Name
                return this.name.CompareTo(folder.name);
            else
            if (column.Index == 3)  // Date Modified
                return this.modified.CompareTo(folder.modified);

            return 0;
        }

        /// <summary>
        /// Returns false for Size, so no size is shown for folders. Type is always the text
        /// "Folder". Date Modified becomes a local-time string when the caller's VARIANT is already
        /// a string; otherwise the date is passed through as a date value.
        /// </summary>
        public override bool GetColumnValueEx(ref VARIANT value, ShellColumn column)
        {
            if (column.Index == 0)  // Name
            {
                value.SetValue(this.name);
                return true;
            }
            else
            if (column.Index == 2)  // Type
            {
                value.SetValue("Folder");
                return true;
            }
            else
            if (column.Index == 3)  // Date Modified
            {
                if (value.vt == VarType.VT_BSTR)
                    value.SetValue(this.modified.ToLocalTime().ToString());
                else
                    value.SetValue(this.modified, true);

                return true;
            }

            return false;
        }

        #endregion

        #region UI

        // Returns the item's icon
        public override void GetIconFileAndIndex(GetIconFileAndIndexEventArgs e)
        {
            // The icon is taken from Shell32.dll in the system directory, extracted from that
            // external module rather than supplied by the extension.
            e.IconExtractMode   =   IconExtractMode.External;
            e.IconFile          =   System.IO.Path.Combine(Environment.SystemDirectory, "Shell32.dll");
            e.IconIndex         =   -5;  // Icon # 5, in module shell32.dll
        }

        // Returns the item's display name
        public override string GetDisplayName()
        {
            return this.name;
        }

        /// <summary>
        /// The plain name is used inside folder views. Outside them, the address bar gets
        /// FILE_SYSTEM_FOLDER_PATH followed by the virtual path, and parsing gets the local mirror
        /// path. The address-bar form wins when both flags are set.
        /// </summary>
        public override string GetDisplayNameEx(DisplayNameFlags flags)
        {
            if ((flags & DisplayNameFlags.InFolder) == 0)
            {
                if ((flags & DisplayNameFlags.ForAddressBar) != 0)
                    return this.GetPathForAddressBar();

                if ((flags & DisplayNameFlags.ForParsing) != 0)
                    return this.GetPathForParsing();
            }

            return GetDisplayName();
        }

        // This method is called when the user double-clicks the item
        public override bool OnOpen(ExecuteMenuitemsEventArgs e)
        {
            // Only a single selected file is opened; an empty or multiple selection does nothing
            // and still returns true.
            if (e.Children.Length == 1)
            {
                var     file    =   e.Children[0] as DriveFile;
                // A single selected folder is not opened here and reports failure.
                if (file == null)
                {
                    DriveFolder.logger.Warn("OnOpen: Failed to open as item is unknown type");
                    return false; 
                }

                var     path    =   file.GetMirrorPath();
                if (string.IsNullOrEmpty(path))
                {
                    DriveFolder.logger.Warn("OnOpen: Failed to open as file path is null");
                    return false; 
                }

                DriveFolder.logger.Info("OnOpen: Opening {0}", file.fullPath);

                var     openFilePaths   =   new List<string>() { file.fullPath };
                // DriveBrowser is told about the file, and the thread waits FILE_OPEN_DELAY_MS
                // before the mirror copy is handed to the shell's default "open" handler.
                this.SetOpenPaths(openFilePaths);

                Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute =   true,
                    Verb            =   "open"
                });
            }

            return true;
        }

        /// <summary>
        /// Shared by GetDataObject, OnOpen and the common-dialog handler. It does nothing for null
        /// or empty input and otherwise blocks the calling thread for FILE_OPEN_DELAY_MS after
        /// notifying DriveBrowser.
        /// </summary>
        private void    SetOpenPaths(List<string> paths)
        {
            if (paths == null  ||  paths.Count == 0)
                return;
                
            DriveBrowser.Instance.SetOpenPaths(paths.ToArray());
            System.Threading.Thread.Sleep(Constants.FILE_OPEN_DELAY_MS);
        }

        // This method is called when the user right-clicks over any items
        public override void OnCopy(ExecuteMenuitemsEventArgs e)
        {
            DriveFolder.logger.Debug("OnCopy: ({0})", this.fullPath);

            // Puts mirror paths on the clipboard as a file-drop list, so pasting elsewhere copies
            // the local mirror files. Any failure, including a clipboard error, is logged and not
            // rethrown.
            try {
                string      filePath;
                var         vFiles  =   new StringCollection();

                if (e.Children.Length == 0)
                {
                    //  Right click on background copy
                    string  path    =   this.GetMirrorPath();
                    // Copying from the background puts this folder's own mirror path on the
                    // clipboard.
                    vFiles.Add(path);
                }
                else
                {
                    foreach (var item in e.Children)
                    {
                        if (item is DriveFile)
                            filePath    =   (item as DriveFile).GetMirrorPath();
                        else
                        if (item is DriveFolder)
                            filePath    =   (item as DriveFolder).GetMirrorPath();
                        else
                            filePath    =   null;

                        // Items without a mirror path, including items of other types, are
                        // skipped.
                        if (!string.IsNullOrEmpty(filePath))
                            vFiles.Add(filePath);
                    }
                }

                Clipboard.SetFileDropList(vFiles);
            }
            catch (Exception ex)
            {
                DriveFolder.logger.Warn("OnCopy: Failed to handle copy due to {0}", ex.Message);
            }
        }

        // This method is called when the user clicks the 'Delete' button in the Right-Click Menu
        public override bool OnDelete(ExecuteMenuitemsEventArgs e)
        {
            // Tracks whether anything was removed; the method returns true whatever happens, and
            // refreshes only when something was deleted.
            bool    didDelete   =   false;

            if (e.Children.Length == 0)
            {
                DriveFolder.logger.Debug("OnDelete: {0}", this.fullPath);

                //  Right click on background delete
                this.Delete();
                DriveBrowser.Instance.DeleteItem(this.fullPath);
                DriveCache.Instance.UncacheItemAtPath(this.fullPath);
                didDelete   =   true;
            }
            else
            {
                DriveFolder.logger.Debug("OnDelete: Delete items in {0}", this.fullPath);

                //  Right click on explorer item including folder delete
                foreach (var item in e.Children)
                {
                    // Each item is removed from the view first. Only DriveFolder and DriveFile
                    // items then have a path and are deleted on the drive and uncached.
                    item.Delete();

                    // Tell AirMount server to remove this item
                    string  path    =   null;

                    if (item is DriveFolder)
                        path    =   (item as DriveFolder).fullPath;
                    else
                    if (item is DriveFile)
                        path    =   (item as DriveFile).fullPath;

                    if (!string.IsNullOrEmpty(path))
                    {
                        DriveBrowser.Instance.DeleteItem(path);
                        DriveCache.Instance.UncacheItemAtPath(path);
                        didDelete = true;
                    }
                }
            }

            if (didDelete)
                this.RefreshView();

            return true;
        }

        // This methods is called when user renames the item          
        public override bool OnChangeName(ChangeNameEventArgs e)
        {
            // Renames this folder within its parent, so "\\dev\\docs" renamed to "notes" becomes
            // "\\dev\\notes". Any exception is logged and returns false, leaving fullPath and name
            // unchanged.
            try
            {
                if (string.IsNullOrEmpty(e.NewName))
                    return false;

                string  dirName     =   System.IO.Path.GetDirectoryName(this.fullPath);
                // For the root "\\" GetDirectoryName returns null, so the root cannot be renamed.
                if (string.IsNullOrEmpty(dirName))
                    return false;

                string  destPath    =   System.IO.Path.Combine(dirName, e.NewName);

                // The drive rename happens first; if it throws, the cache and fields are never
                // touched.
                DriveBrowser.Instance.RenameItem(this.fullPath, destPath);

                // The same object is moved from the old cache key to the new one before fullPath
                // changes, so lookups by either path stay consistent with this instance.
                DriveCache.Instance.UncacheFolderAtPath(this.fullPath);
                DriveCache.Instance.CacheFolderAtPath(destPath, this);

                // Logged before fullPath is reassigned, so the entry shows the old and new paths.
                DriveFolder.logger.Info("({0}) is renamed to ({1})", this.fullPath, destPath);
                this.fullPath   =   destPath;
                this.name       =   e.NewName;
                return true;
            }
            catch (Exception ex)
            {
                DriveFolder.logger.Warn("Failed to rename ({0}) to ({1}) due to {2}", this.fullPath, e.NewName, ex.Message);
            }

            return false;
        }

        // This method is called to build the Right-Click Menu
        public override void GetMenuItems(GetMenuitemsEventArgs e)
        {
            // A background right-click offers New Folder only when this folder has file-write
            // permission.
            if (e.Children.Length == 0)
            {
                DriveFolder.logger.Debug("GetMenuItems: Background menu for {0}", this.fullPath);

                //  Right click on background
                if ((this.permission & FilesystemPermission.WRITE_FILES) == FilesystemPermission.WRITE_FILES)
                {
                    e.Menu.AddItem("divider").Separator = true;
                    e.Menu.AddItem("New Folder", Constants.NEW_FOLDER_VERB, string.Empty);
                }
            }
            else
            {
                var     item        =   e.Children[0];
                // Permission of the first selected item alone decides Delete and Rename for the
                // whole selection; items of other types count as having no permission.
                FilesystemPermission    itemPermission  =   0;

                if (item is DriveFile)
                    itemPermission  =   (item as DriveFile).permission;
                else
                if (item is DriveFolder)
                    itemPermission  =   (item as DriveFolder).permission;

                if (e.Children.Length == 1)
                {
                    // A single selection gets Open, a separator, Copy and, if permitted, Delete
                    // and Rename.
                    e.Menu.AddItem("Open", "open", string.Empty);
                    e.Menu.AddItem("divider").Separator = true;
                    e.Menu.AddItem("Copy", "copy", string.Empty);

                    if ((itemPermission & FilesystemPermission.DELETE) == FilesystemPermission.DELETE)
                        e.Menu.AddItem("Delete", "delete", string.Empty);

                    if ((itemPermission & FilesystemPermission.RENAME) == FilesystemPermission.RENAME)
                        e.Menu.AddItem("Rename", "rename", string.Empty);
                }
                else
                {
                    // A multiple selection gets Copy and, if permitted, Delete; no Open or Rename.
                    e.Menu.AddItem("Copy", "copy", string.Empty);

                    if ((itemPermission & FilesystemPermission.DELETE) == FilesystemPermission.DELETE)
                        e.Menu.AddItem("Delete", "delete", string.Empty);
                }
            }
        }

        public override void OnExecuteMenuItem(ExecuteMenuitemsEventArgs e)
        {
            DriveFolder.logger.Debug("OnExecuteMenuItem: verb ({0})", e.MenuItem.Verb);

            // Only the custom new-folder verb is handled here; other verbs are ignored by this
            // method.
            if (e.MenuItem.Verb.Equals(Constants.NEW_FOLDER_VERB))
                this.CreateNewFolder();
        }

        public override void    OnCommonDialogOKButtonClicked(CommonDialogOKButtonClickedEventArgs e)
        {
            // Only an Open dialog reacts: the typed file name is joined to this folder's virtual
            // path, and DriveBrowser is told the path is being opened, with the usual delay.
            if (this.HostType == CommonDialogType.Open)  //  This dialog is Open file dialog
            {
                string  virtualPath     =   System.IO.Path.Combine(this.fullPath, e.TextBoxFileName);

                if (!string.IsNullOrEmpty(virtualPath))
                {
                    List<string>    vFilePathToOpen   =   new List<string>() { virtualPath };
                    this.SetOpenPaths(vFilePathToOpen);
                }
            }
        }

        // Takes the share path on the server and returns the local mirror path
        internal   string    GetMirrorPath()
        {
            try {
                // The leading backslash is trimmed because Path.Combine returns the second
                // argument unchanged when it is rooted. For example, "\\dev\\docs" becomes
                // MOUNT_PATH combined with "dev\\docs".
                return System.IO.Path.Combine(Constants.MOUNT_PATH, this.fullPath.PathByTrimmingLeadingSlash());
            }
            catch (Exception ex)
            {
                DriveFolder.logger.Error("GetMountPath: Failed to construct the mirror path for ({0}) due to {1}", this.fullPath, ex.Message);
                // If combining throws, the virtual path itself is returned instead of a local
                // path.
                return this.fullPath;
            }
        }

        // This method returns the path where the item lives. Usually you use this for items who live in a special folder. 
        private string   GetPathForParsing()
        {
            // The root parses to the mount path itself.
            if (this.fullPath.Equals("\\"))
                return Constants.MOUNT_PATH;

            return this.GetMirrorPath();
        }

        // This method returns the path displayed in the Address Bar of Explorer
        private string  GetPathForAddressBar()
        {
            // Plain concatenation, with no Path.Combine: fullPath already starts with a backslash,
            // so "\\dev\\docs" is appended directly after FILE_SYSTEM_FOLDER_PATH.
            return Constants.FILE_SYSTEM_FOLDER_PATH + this.fullPath;    
        }

        #endregion

        /// <summary>
        /// Handles a move between folders on the same device. For each dragged virtual path found
        /// in the cache, it creates a matching object under this folder, caches it, adds it to the
        /// view and asks DriveBrowser to move the item. The view is refreshed once at the end.
        /// </summary>
        private void DragDropWithinNamespaceWithinDevice(NSEDragEventArgs e)
        {
			DriveFolder.logger.Debug("DragDropWithinNamespaceWithinDevice: Drop to folder ({0})", this.fullPath);

            string  dataFormat  =   DataFormats.GetFormat(Constants.VFILES_DATA_FORMAT).Name;
            var     srcItems    =   e.Data.GetData(dataFormat) as List<string>;

            // Without the custom virtual-path list nothing can be moved, so the drop is ignored.
            if (srcItems == null  ||  srcItems.Count <= 0)
            {
                DriveFolder.logger.Warn("DragDropWithinNamespaceWithinDevice: No items to drop to folder ({0})", this.fullPath);
                return;
            }

            // Check if source and destination paths are the same
			try
			{
				// Only the first item's parent is compared; dropping onto the folder the items
				// came from returns without any action. A failure here is logged, and the move
				// goes ahead.
				string dirPath =System.IO.Path.GetDirectoryName(srcItems[0]);
				if (dirPath.Equals(this.fullPath, StringComparison.Ordinal))
				{
					return;
				}
			}
			catch (Exception ex)
			{
				DriveFolder.logger.Warn("DragDropWithinNamespaceWithinDevice: Problem determining source files folder due to {0}", ex.Message);
			}

            string  dstPath, srcPath;
            FilesystemPermission    permission;

            DriveFile   srcFile     =   null;
            DriveFile   dstFile     =   null;

            DriveFolder dstFolder   =   null;

            NSEItem     item        =   null;

            foreach (var srcItem in srcItems)
            {
                try
                {
                    // Paths missing from the cache leave srcPath null and are skipped by the check
                    // below.
                    item    =   DriveCache.Instance.ItemAtPath(srcItem);

                    if (item is DriveFile)
                    {
                        srcFile     =   item as DriveFile;
                        srcPath     =   srcFile.fullPath;
                        permission  =   srcFile.permission;

                        // The new file keeps the source's name, size, modified time, permission
                        // and thumbnail path under this folder's path.
                        dstFile     =   new DriveFile(this.fullPath, srcFile.name, srcFile.size, srcFile.modified);
                        dstFile.permission      =   permission;
                        dstFile.thumbnailPath   =   srcFile.thumbnailPath;

                        DriveCache.Instance.CacheFileAtPath(dstFile.fullPath, dstFile);
                        this.AddChild(dstFile);
                    }
                    else
                    if (item is DriveFolder)
                    {
                        dstFolder   =   item as DriveFolder;
                        srcPath     =   dstFolder.fullPath;
                        permission  =   dstFolder.permission;

                        // The folder variable is reused: the cached source supplies its path and
                        // permission, then it is replaced by the new folder under this folder.
                        dstFolder   =   new DriveFolder(this.fullPath, dstFolder.name, dstFolder.modified);
                        dstFolder.permission     =   permission;

                        DriveCache.Instance.CacheFolderAtPath(dstFolder.fullPath, dstFolder);
                        this.AddChild(dstFolder);
                    }
                    else
                        srcPath     =   null;

                    if (string.IsNullOrEmpty(srcPath))
                        continue;

                    // The target keeps the source's file name, so "\\dev\\a\\x.txt" dropped on
                    // "\\dev\\b" moves to "\\dev\\b\\x.txt".
                    dstPath    =   System.IO.Path.Combine(this.fullPath, System.IO.Path.GetFileName(srcPath));

    				DriveBrowser.Instance.MoveItem(srcPath, dstPath, true);
                }
                catch (Exception ex)
                {
                    // An error on one item is logged, and the loop continues with the next.
                    DriveFolder.logger.Warn("DragDropWithinNamespaceWithinDevice: Problem moving file from ({0}) to ({1}) due to {2}", srcItem, this.fullPath, ex.Message);
                }
            }

            // The effect is reported back on the data object. When the source asked for a move,
            // PasteSucceded is set as well.
            e.Data.PerformedDropEffect = e.Effect;

            if (e.Data.PreferredDropEffect == DragDropEffects.Move)
                e.Data.PasteSucceded    =   e.Effect;

            this.RefreshView();
        }

        /// <summary>
        /// Copies items from another device into this folder through the local mirror. It needs
        /// both the virtual paths and the mirror paths, registers a DropSet sized from the mirror
        /// files, copies each cached item's mirror path into this folder's mirror path, and then
        /// completes the set as successful.
        /// </summary>
        private void DragDropWithinNamespaceAcrossDevices(NSEDragEventArgs e)
        {
			DriveFolder.logger.Debug("DragDropWithinNamespaceAcrossDevices: Drop to folder ({0})", this.fullPath);

            string  dataFormat  =   DataFormats.GetFormat(Constants.VFILES_DATA_FORMAT).Name;
            var     srcItems    =   e.Data.GetData(dataFormat) as List<string>;
            if (srcItems == null  ||  srcItems.Count <= 0)
            {
                DriveFolder.logger.Warn("DragDropWithinNamespaceAcrossDevices: No items to drop to folder ({0})", this.fullPath);
                return;
            }

            // Only a string[] file-drop value is accepted here, which is the shape GetDataObject
            // writes.
            string[]    mirrorPaths     =   e.Data.GetData(DataFormats.FileDrop) as string[];
            if (mirrorPaths == null || mirrorPaths.Length == 0)
            {
                DriveFolder.logger.Warn("DragDropWithinNamespaceAcrossDevices: No mirror paths to drop to folder ({0})", this.fullPath);
                return;
            }

            string      dropId      =   Guid.NewGuid().ToString();
            DropSet     dropSet     =   new DropSet(dropId, this.deviceName);
            DropSetManager.Instance.AddDropSet(dropSet);

            // Drop items are built from the same mirror paths that CopyFile later receives as
            // sources, so each file's progress entry can be found by exact path.
            List<DropSetItem>   dropItems   =   this.DropSetItemsForPaths(mirrorPaths);

			// dropItems is not null here, because mirrorPaths was just checked to be non-empty.
			DriveFolder.logger.Debug("DragDropWithinNamespaceAcrossDevices: Drop {0} items to folder ({1})", dropItems.Count, this.fullPath);

            foreach (var dropItem in dropItems)
            {
                DriveFolder.logger.Debug("DragDropWithinNamespaceAcrossDevices: Drop item (Path: {0}, Size: {1})",
                         dropItem.FilePath, dropItem.Filesize);
            }

            if (dropItems != null && dropItems.Count > 0)
                DropSetManager.Instance.UpdateDropSet(dropId, dropItems);

            NSEItem item;
            string  dstPath;
            string  srcMirrorPath;

            foreach (var srcItem in srcItems)
            {
                // Cancellation is checked between top-level items; CopyFile and CopyDirectory also
                // check it during copying.
                if (dropSet.Cancelled)
                {
                    DriveFolder.logger.Warn("DragDropWithinNamespaceAcrossDevices: Will terminate copy to {0} due to user cancellation", this.fullPath);
                    break;
                }

                try {
                    // dstPath is reset to this folder's mirror path on each pass because the
                    // branches below overwrite it with the item's full target path.
                    dstPath         =   this.GetMirrorPath();

                    item    =   DriveCache.Instance.ItemAtPath(srcItem);
                    if (item is DriveFile)
                    {
                        srcMirrorPath   =   (item as DriveFile).GetMirrorPath();
                        dstPath         =   System.IO.Path.Combine(dstPath, (item as DriveFile).name);

                        DriveFolder.logger.Debug("DragDropBeyondNamespace: Will copy ({0}) to ({1})", srcMirrorPath, dstPath);
                        this.CopyFile(srcMirrorPath, dstPath, dropSet);
                        DriveFolder.logger.Debug("DragDropBeyondNamespace: Will copy ({0}) to ({1})", srcMirrorPath, dstPath);
                    }
                    else
                    if (item is DriveFolder)
                    {
                        srcMirrorPath   =   (item as DriveFolder).GetMirrorPath();
                        dstPath         =   System.IO.Path.Combine(dstPath, (item as DriveFolder).name);

                        DriveFolder.logger.Debug("DragDropBeyondNamespace: Will copy ({0}) to ({1})", srcMirrorPath, dstPath);
                        this.CopyDirectory(srcMirrorPath, dstPath, dropSet);
                        DriveFolder.logger.Debug("DragDropBeyondNamespace: Will copy ({0}) to ({1})", srcMirrorPath, dstPath);
                    }
                }
                catch (Exception ex)
                {
                    DriveFolder.logger.Warn("DragDropWithinNamespaceAcrossDevices: Problem copying file from ({0}) to ({1}) due to {2}", srcItem, this.fullPath, ex.ToString());
                }
            }

            // The set is always completed as successful, even after cancellation or per-item
            // errors.
            DropSetManager.Instance.CompleteDropSet(dropId, true, string.Empty);
        }

        /// <summary>
        /// Copies data dropped from outside the namespace. A file-drop list is preferred; otherwise
        /// virtual file descriptors are read as streams. The drop effect is reported either way,
        /// and the view is refreshed only when something was copied.
        /// </summary>
        private void DragDropBeyondNamespace(NSEDragEventArgs e)
        {
            DriveFolder.logger.Debug("DragDropBeyondNamespace: Drop to folder ({0})", this.fullPath);

            bool    success =   false;

            object  data    =   e.Data.GetData(DataFormats.FileDrop);
            if (data != null)
            {
                success =   this.DragDropViaFileDrop(data);
            }
            else
            {
                data    =   e.Data.GetFileDescriptors();
                if (data != null)
                    success =   this.DragDropViaStream(e);
            }

            e.Data.PerformedDropEffect = e.Effect;

            if (e.Data.PreferredDropEffect == DragDropEffects.Move)
                e.Data.PasteSucceded = e.Effect;

            if (success)
                this.RefreshView();
        }

        /// <summary>
        /// Copies each dropped local path into this folder's mirror, creating a cached DriveFile or
        /// DriveFolder for each so it appears at once. It returns true if any item was copied.
        /// </summary>
        private bool DragDropViaFileDrop(object data)
        {
            string[]    files   =   null;

            // The same three data shapes as in DetermineDragDropEffect are accepted, with the same
            // replace-on-later-match order.
            if (data is StringCollection)
            {
                files   =   new string[(data as StringCollection).Count];
                (data as StringCollection).CopyTo(files, 0);
            }
            if (data is string[])
                files   =   data as string[];
            if (data is List<string>)
                files   =   (data as List<string>).ToArray();

            if (files == null)
            {
                DriveFolder.logger.Warn("DragDropBeyondNamespace: No files to drop to {0}", this.fullPath);
                return false;
            }

            string      dropId      =   Guid.NewGuid().ToString();
            // The DropSet carries this folder's deviceName, which is set only when the folder was
            // built by the three-argument constructor.
            DropSet     dropSet     =   new DropSet(dropId, this.deviceName);
            DropSetManager.Instance.AddDropSet(dropSet);

            List<DropSetItem>   dropItems   =   this.DropSetItemsForPaths(files);

            if (dropItems != null && dropItems.Count > 0)
                DropSetManager.Instance.UpdateDropSet(dropId, dropItems);

            bool    success     =   false;
            string  outputPath  =   null;
            var     permission  =   FilesystemPermission.READ_ONLY;

            System.IO.FileInfo  fi;
            DriveFile           file    =   null;
            DriveFolder         folder  =   null;

            foreach (var filePath in files)
            {
                if (dropSet.Cancelled)
                {
                    DriveFolder.logger.Warn("DragDropBeyondNamespace: Will terminate copy to {0} due to user cancellation", this.fullPath);
                    break;
                }

				// Reset for each path so that the error handler below deletes only the object
				// created for the path that failed, never one from an earlier iteration.
				file	=	null;
				folder	=	null;

                try
                {
                    fi  =   new System.IO.FileInfo(filePath);

                    if ((System.IO.File.GetAttributes(filePath) & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                    {
                        folder  =   new DriveFolder(this.fullPath, fi.Name, fi.LastWriteTime);
                        // New items get READ_ONLY combined with DELETE, not the permission
                        // reported by the drive.
                        folder.permission    =   (permission | FilesystemPermission.DELETE); // We won't have delete permission since it's new folder
                        DriveCache.Instance.CacheFolderAtPath(folder.fullPath, folder);

                        this.AddChild(folder);
                        outputPath  =   folder.GetMirrorPath();

                        DriveFolder.logger.Debug("DragDropBeyondNamespace: Will copy ({0}) to ({1})", filePath, outputPath);
                        // CopyDirectory handles its own errors and does not throw, so a failing
                        // folder copy still counts as success and never reaches the cleanup below.
                        this.CopyDirectory(filePath, outputPath, dropSet);
                        success =   true;
                        DriveFolder.logger.Debug("DragDropBeyondNamespace: Did copy ({0}) to ({1})", filePath, outputPath);
                    }
                    else
                    {
                        // The comparison is ordinal, so only the exact lowercase name
                        // "desktop.ini" is skipped; the same rule applies in DropSetItemsForPaths
                        // and CopyDirectory.
                        if (fi.Name.Equals("desktop.ini", StringComparison.Ordinal))
                        {
                            DriveFolder.logger.Warn("DragDropBeyondNamespace: Will not copy ({0})", filePath);
                            continue;
                        }

                        file    =   new DriveFile(this.fullPath, fi.Name, fi.Length, fi.LastWriteTime);
                        file.permission = permission | FilesystemPermission.DELETE; // We won't have delete permission since it's new file
                        DriveCache.Instance.CacheFileAtPath(file.fullPath, file);

                        this.AddChild(file);
                        outputPath  =   file.GetMirrorPath();

                        DriveFolder.logger.Debug("DragDropBeyondNamespace: Will copy ({0}) to ({1})", filePath, outputPath);
                        // CopyFile rethrows copy failures, so a failed file copy lands in the
                        // catch below and its new DriveFile is deleted from the view.
                        this.CopyFile(filePath, outputPath, dropSet);
                        success =   true;
                        DriveFolder.logger.Debug("DragDropBeyondNamespace: Did copy ({0}) to ({1})", filePath, outputPath);

                        // The view is refreshed after each copied file, in addition to the single
                        // refresh the caller makes on success.
                        this.RefreshView();
                    }
                }
                catch (Exception ex)
                {
                    DriveFolder.logger.Warn("DragDropBeyondNamespace: Problem copying file from ({0}) to ({1}) due to {2}", filePath, this.fullPath, ex.Message);

                    if (file != null)
                        file.Delete();
              
                    if (folder != null)
                        folder.Delete();
                }
            }

            // The set completes with success true if at least one item was copied, even if others
            // failed or the user cancelled.
            DropSetManager.Instance.CompleteDropSet(dropId, success, string.Empty);

            return success;
        }

        /// <summary>
        /// Flattens dropped paths into one progress entry per file. Directories are walked
        /// recursively and add no entry of their own, and desktop.ini is left out. For example,
        /// a.txt plus a folder holding b.txt and sub\\c.txt gives three entries, each with Total 3.
        /// Empty input returns null.
        /// </summary>
        private List<DropSetItem>   DropSetItemsForPaths(string[] paths)
        {
            if (paths == null  ||  paths.Length == 0)
                return null;

            System.IO.FileInfo  fi;

            DropSetItem     dropItem;

            var     dropItems   =   new List<DropSetItem>();

            foreach (var path in paths)
            {
                fi  =   new System.IO.FileInfo(path);

                if ((System.IO.File.GetAttributes(path) & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                    this.UpdateDropSetItemsForDirectoryPath(path, ref dropItems);
                else
                if (!fi.Name.Equals("desktop.ini", StringComparison.Ordinal))
                {
                    dropItem            =   new DropSetItem();
                    dropItem.FilePath   =   path;
                    dropItem.Filesize   =   fi.Length;

                    dropItems.Add(dropItem);
                }
            }

            // Total is set only after every entry exists, so each one carries the final count
            // rather than its position.
            if (dropItems.Count > 0)
                foreach (var item in dropItems)
                    item.Total  =   (uint) dropItems.Count;

            return dropItems;
        }

        /// <summary>
        /// Appends an entry for every file under dirPath, recursing into subdirectories. A failure
        /// while reading a directory is logged, and the entries added before it are kept.
        /// </summary>
        private void    UpdateDropSetItemsForDirectoryPath(string dirPath, ref List<DropSetItem> dropItems)
        {
            try
            {
                var     di          =   new System.IO.DirectoryInfo(dirPath);
                DropSetItem     dropItem;

                foreach (var fsi in di.GetFileSystemInfos())
                {
                    if (fsi is System.IO.FileInfo)
                    {
                        System.IO.FileInfo  subfi   =   fsi as System.IO.FileInfo;

                        if (!fsi.Name.Equals("desktop.ini", StringComparison.Ordinal))
                        {
                            dropItem            =   new DropSetItem();
                            // FullName is used as the key because CopyDirectory passes the same
                            // FullName to CopyFile, which looks the entry up by exact path.
                            dropItem.FilePath   =   subfi.FullName;
                            dropItem.Filesize   =   subfi.Length;

                            dropItems.Add(dropItem);
                        }
                    }
                    else
                        this.UpdateDropSetItemsForDirectoryPath(fsi.FullName, ref dropItems);
                }
            }
            catch (Exception ex)
            {
                DriveFolder.logger.Error("UpdateDropSetItemsForDirectoryPath: Failed to update drop items for dir path ({0}) due to {1}",
                         dirPath, ex.ToString());
            }
        }

        /// <summary>
        /// Copies one file in 64 KB chunks, updating its DropSet entry's progress and honouring
        /// cancellation. Missing arguments or a missing drop entry return without copying. I/O
        /// errors mark the entry incomplete and are rethrown to the caller.
        /// </summary>
        private void CopyFile(string source, string destination, DropSet dropSet)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(destination)  ||  dropSet == null)
                return;

            // The entry must have been created by DropSetItemsForPaths with exactly this source
            // path; otherwise the copy is skipped with only a log entry.
            DropSetItem             dropItem    =   dropSet.ItemForFilePath(source);
            if (dropItem == null)
            {
                DriveFolder.logger.Error("CopyFile: FAILED to copy ({0}) to ({1}) due to drop set item not found",
                        source, destination);
                return;
            }

            try
            {
                // To copy a file to another location and 
                // overwrite the destination file if it already exists.
                if (System.IO.File.Exists(destination))
                    System.IO.File.Delete(destination);

                // FileMode.CreateNew throws if the destination exists, which is why any existing
                // file is deleted first.
                bool    cancelled   =   false;

                using (var s = new FileStream(source, FileMode.Open, FileAccess.Read))
                {
                    int     bufferSize  =   1024 * 64;  //  64 KB

                    using (var fs = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                    {
                        int     read        =   -1;
                        long    totalRead   =   0;
                        var     buffer      =   new byte[bufferSize];
                        int     progress;

                        // The loop ends at end of stream or once the source's length has been
                        // read. A zero-length source never enters it, so its entry is marked
                        // complete without any progress update or division.
                        while (totalRead != s.Length  &&  (read = s.Read(buffer, 0, bufferSize)) > 0)
                        {
                            if (dropSet.Cancelled)
                            {
                                cancelled   =   true;
                                break;
                            }

                            fs.Write(buffer, 0, read);
                            totalRead   +=  read;

                            // Progress is a whole percentage of the size recorded when the drop
                            // entry was made. For a 200,000-byte file, the first 65,536-byte chunk
                            // gives floor(32.768) = 32, and the last gives 100.
                            progress            =   (int) System.Math.Floor((double) totalRead / dropItem.Filesize * 100);
                            dropItem.Progress   =   progress;
                        }

                        if (!cancelled)
                            dropItem.Complete   =   true;
                    }
                }

                // The partial destination is deleted only after both using blocks have closed
                // their streams, so the file is no longer held open. A failed delete is logged,
                // not thrown.
                if (cancelled)
                {
                    try {
                        System.IO.File.Delete(destination);
                    }
                    catch (Exception ex)
                    {
                        DriveFolder.logger.Error("CopyFile: Failed to delete ({0}) due to {1}", destination, ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // The entry is marked incomplete before the exception is passed on to the caller.
                dropItem.Complete   =   false;
                DriveFolder.logger.Error("CopyFile: FAILED to copy ({0}) to ({1}) due to {2}",
                        source, destination, ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Writes virtual file contents supplied as shell file descriptors straight into this
        /// folder's mirror path. It creates no cache objects or DropSet, and returns true only if
        /// at least one byte was written.
        /// </summary>
        private bool DragDropViaStream(NSEDragEventArgs e)
        {
            FileDescriptor[]    descriptors     =   e.Data.GetFileDescriptors();
            if (descriptors == null  ||  descriptors.Length == 0)
                return false;

            bool    success     =   false;

            // Read 4k chunks at a time from source file so that we can
            // support large files without using big memory buffers
            byte[]  buffer      =   new byte[4096];
            int     bytesRead;

            string  path        =   this.GetMirrorPath();

            for (int i = 0; i < descriptors.Length; i++)
            {
                System.IO.Stream    content;
                // Content is fetched by descriptor index. IntPtr storage, Stream and HandleRef
                // memory are turned into a Stream; any other shape skips that descriptor.
                object          objContent  =   e.Data.GetFileContent(i);

                if (objContent is IntPtr)
                    content = LogicNP.EZNamespaceExtensions.Utils.GetStreamFromStorage((IntPtr)objContent);
                else if (objContent is System.IO.Stream)
                    content = objContent as System.IO.Stream;
                else if (objContent is System.Runtime.InteropServices.HandleRef)
                    content = LogicNP.EZNamespaceExtensions.Utils.GetStreamFromHGLOBAL((HandleRef)objContent);
                else
                    continue;

                string      outputPath  =   System.IO.Path.Combine(path, descriptors[i].FileName);
                // Descriptor names are joined to the mirror path and rejected when the result
                // resolves outside it, for example a name such as "..\\x".
                if (!DriveFolder.IsPathWithinFolder(path, outputPath))
                {
                    DriveFolder.logger.Warn("DragDropViaStream: Will not copy ({0}) as it resolves outside of ({1})", descriptors[i].FileName, path);
                    content.Close();
                    continue;
                }

                // File.Create overwrites an existing file of the same name. The finally block
                // closes both streams even when creating the file or the copy throws partway.
                FileStream  outputFile  =   null;

                try
                {
                    outputFile  =   System.IO.File.Create(outputPath);

                    while ((bytesRead = content.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        outputFile.Write(buffer, 0, bytesRead);
                        success = true;
                    }

                    content.Close();
                    outputFile.Close();
                }
                finally
                {
                    content.Close();

                    if (outputFile != null)
                        outputFile.Dispose();
                }
            }

            return success;
        }

        /// <summary>
        /// Normalizes both paths with GetFullPath, which resolves ".." segments, and tests the
        /// prefix case-insensitively. The base always ends in exactly one separator, so
        /// "C:\\m\\dev" does not accept "C:\\m\\device\\x", and the base path itself is not counted
        /// as inside.
        /// </summary>
        private static bool IsPathWithinFolder(string basePath, string candidatePath)
        {
            string  root    =   System.IO.Path.GetFullPath(basePath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                                + System.IO.Path.DirectorySeparatorChar;
            string  full    =   System.IO.Path.GetFullPath(candidatePath);

            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recreates the directory tree at dstPath, copying files through CopyFile, which needs a
        /// drop entry per file, and recursing into subdirectories. Errors are logged per entry or
        /// for the whole directory and never rethrown.
        /// </summary>
        private void CopyDirectory(string srcPath, string dstPath, DropSet dropSet)
        {
            try
            {
                System.IO.Directory.CreateDirectory(dstPath);

                var     di          =   new System.IO.DirectoryInfo(srcPath);
                string  outputPath  =   null;

                foreach (var fsi in di.GetFileSystemInfos())
                {
                    try
                    {
                        // Cancellation stops only this directory's loop; each recursive level
                        // checks the flag for itself.
                        if (dropSet.Cancelled)
                        {
                            DriveFolder.logger.Warn("CopyDirectory: Will terminate copy due to user cancellation");
                            break;
                        }

                        outputPath  =   System.IO.Path.Combine(dstPath, fsi.Name);

                        if (fsi is System.IO.FileInfo)
                        {
                            if (fsi.Name.Equals("desktop.ini", StringComparison.Ordinal))
                            {
                                DriveFolder.logger.Warn("Will not copy ({0})", fsi.FullName);
                                continue;
                            }
                            this.CopyFile(fsi.FullName, outputPath, dropSet);
                        }
                        else
                        {
                            System.IO.Directory.CreateDirectory(outputPath);
                            this.CopyDirectory(fsi.FullName, outputPath, dropSet);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed entry, including a file whose CopyFile rethrew, is logged, and
                        // the remaining entries are still copied.
                        DriveFolder.logger.Warn("Problem copying directory contents from ({0}) to ({1}) due to {2}", srcPath, outputPath, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                DriveFolder.logger.Warn("Problem copying directory contents from ({0}) to ({1}) due to {2}", srcPath, dstPath, ex.Message);
            }
        }

        // Creates a new empty folder in the currently shown folder
        private void  CreateNewFolder()
        {
            // Creates a new folder on the drive first, then adds, caches and opens for renaming
            // the matching object in the view. Any exception is logged, and no folder is added.
            try
            {
                // Find the first folder name that doesn't already exist ("New Folder", "New Folder 1", etc)
                string  folderName  =   this.NewFolderName(0);
                if (string.IsNullOrEmpty(folderName))
                {
                    DriveFolder.logger.Warn("Unable to create new folder due to folder name error");
                    return;
                }

				// The name is joined to this folder's virtual path, for example "\\dev\\docs\\New
				// Folder".
				string	relativePath		=	System.IO.Path.Combine(this.fullPath, folderName);

                var		metadata			=	new FileMetadata();
                metadata.Identifier			=	System.Guid.NewGuid().ToString();
				// The resource path drops the first component and gets a trailing separator before
				// ToUnixPath converts it, marking the entry as a directory path.
				metadata.ResourcePath		=	(relativePath.PathByTrimmingFirstComponent() + "\\").ToUnixPath();
                metadata.ModificationDate	=	System.DateTime.Now;
                metadata.Permission			=	FilesystemPermission.OWNER_ALL | 
                                                FilesystemPermission.GROUP_READ_EXECUTE |
                                                FilesystemPermission.OTHER_READ_EXECUTE;
                // The drive item is created before any UI object exists, so a failure here leaves
                // the view unchanged.
                DriveBrowser.Instance.CreateItem(relativePath, metadata);

                // Add the directory to the UI
                DriveFolder     folder              =   new DriveFolder(this.fullPath, folderName, metadata.ModificationDate);
                folder.permission    =   metadata.Permission;
                this.AddChild(folder);

                DriveCache.Instance.CacheFolderAtPath(folder.fullPath, folder);

                // Begin rename editing of the new folder
                folder.BeginLabelEdit();                
            }
            catch (Exception ex)
            {
                DriveFolder.logger.Warn("Unable to create new folder due to {0}", ex.Message);
            }
        }

        // Returns recursively the new folder name which doesn't already exist
        private string NewFolderName(int prefix)
        {
            // Tries "New Folder", then "New Folder 1", "New Folder 2" and so on. The first name
            // not found under FILE_SYSTEM_FOLDER_PATH plus this folder's path is returned, so if
            // the first two exist the result is "New Folder 2". An error returns null, which makes
            // CreateNewFolder give up.
            try {
                string  name;

                if (prefix == 0)
                    name    =   "New Folder";
                else
                    name    =   String.Format("New Folder {0}", prefix);

                if (System.IO.Directory.Exists(Constants.FILE_SYSTEM_FOLDER_PATH + this.fullPath + "\\" + name))
                    return this.NewFolderName(prefix + 1);

                return name;
            }
            catch (Exception ex)
            {
                DriveFolder.logger.Warn("Problem getting new folder name due to {0}", ex.Message);
            }

            return null;
        }
    }
}
