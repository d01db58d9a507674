/*
 * Serves a fixed, in-memory directory tree as a Proxy. The constructor fills tables keyed by
 * backslash folder paths with the entries of the root, of the first device and of that device's
 * Drive folder. ContentsOfDirectory returns a table by its key, and AttributesOfItem finds an item
 * in its parent's table. GetThumbnail returns an .ico from the user's Pictures folder when one
 * exists. Otherwise it queues a delayed IconManager conversion and afterwards notifies the
 * DriveFile that DriveCache holds for the path. ConvertToIcon writes a PNG-based icon to a stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

using System.Threading.Tasks;

using Tinker.Kit;

using NLog;

namespace Tinker.AirMount
{
    class TestProxy : Proxy
    {
        #region properties

        /// <summary>
        /// The logger name joins the class name and the library version, so each log line shows
        /// which build wrote it.
        /// </summary>
        static Logger logger = LogManager.GetLogger(typeof(TestProxy).Name + LibraryInfo.LibVersion);

        /// <summary>
        /// Keys are Windows-style folder paths with no trailing backslash. Entries carry
        /// slash-separated ResourcePaths with a trailing slash on folders, and AttributesOfItem
        /// matches the two through WindowsResourcePath.
        /// </summary>
        Dictionary<string, List<FileMetadata>> tables = new Dictionary<string, List<FileMetadata>>();

        #endregion

        #region construction & destruction

        public TestProxy()
        {
            List<FileMetadata> list;

            list = new List<FileMetadata>();
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/",
                ModificationDate = DateTime.Now,
                FileSize = 0
            });
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Robin's iPhone/",
                ModificationDate = DateTime.Now,
                FileSize = 0
            });
            // The literal is one backslash: the root key, which AttributesOfItem also derives for
            // a top-level item.
            tables.Set("\\", list);

            list = new List<FileMetadata>();
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/Albums/",
                ModificationDate = DateTime.Now,
                FileSize = 0,
                Permission = (FilesystemPermission) 65
            });
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/Drive/",
                ModificationDate = DateTime.Now,
                FileSize = 0,
                Permission = (FilesystemPermission) 737
            });
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/Camera Roll/",
                ModificationDate = DateTime.Now,
                FileSize = 0,
                Permission = (FilesystemPermission) 33
            });
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/Videos/",
                ModificationDate = DateTime.Now,
                FileSize = 0,
                Permission = FilesystemPermission.READ_ONLY
            });
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/Smart Albums/",
                ModificationDate = DateTime.Now,
                FileSize = 0,
                Permission = FilesystemPermission.READ_ONLY
            });
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/Latest 25/",
                ModificationDate = DateTime.Now,
                FileSize = 0,
                Permission = FilesystemPermission.READ_ONLY
            });
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/Screenshots/",
                ModificationDate = DateTime.Now,
                FileSize = 0,
                Permission = FilesystemPermission.READ_ONLY
            });
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/Favorites/",
                ModificationDate = DateTime.Now,
                FileSize = 0,
                Permission = FilesystemPermission.READ_ONLY
            });
            // The key has no trailing backslash, matching the key AttributesOfItem cuts from a
            // child path.
            tables.Set(@"\Jordan's iPhone", list);

            list = new List<FileMetadata>();
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/Drive/sample.pdf",
                ModificationDate = DateTime.Now,
                FileSize = 1024,
                Permission = (FilesystemPermission) 897
            });
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/Drive/workout.log",
                ModificationDate = DateTime.Now,
                FileSize = 1024,
                Permission = (FilesystemPermission) 897
            });
            // Size and date are read from a real picture in the user's Pictures folder; while
            // that file is absent, its size is 0.
            FileInfo fileInfo = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "IMG_0166.JPG"));
            // ModificationDate takes LastWriteTime whether or not the file exists; only the size
            // checks Exists.
            list.Add(new FileMetadata
            {
                Identifier = Guid.NewGuid().ToString(),
                ResourcePath = "/Jordan's iPhone/Drive/IMG_0166.JPG",
                ModificationDate = fileInfo.LastWriteTime,
                FileSize = fileInfo.Exists ? fileInfo.Length : 0,
                Permission = (FilesystemPermission) 897
            });
            tables.Set(@"\Jordan's iPhone\Drive", list);
        }

        #endregion

        #region operations

        /// <summary>
        /// Unknown paths give null, not an empty array. ToArray copies the list, so callers can't
        /// change the table.
        /// </summary>
        public override FileMetadata[] ContentsOfDirectory(string path)
        {
            List<FileMetadata> list = null;

            tables.TryGetValue(path, out list);
            return list?.ToArray();
        }

        /// <summary>
        /// Searches the table of the item's parent folder: "\\" for a device, "\Jordan's iPhone"
        /// for "\Jordan's iPhone\Drive".
        /// </summary>
        public override FileMetadata AttributesOfItem(string path)
        {
            // Takes the text before the last backslash, at least one character long. For example,
            // \Dev\Drive gives \Dev. For \Dev, the last backslash is at 0, so Math.Max lifts the
            // length to 1 and the key is the root \. An empty path makes Substring throw.
            string key = path.Substring(0, Math.Max(1, path.LastIndexOf('\\')));
            List<FileMetadata> list = null;

            if (tables.TryGetValue(key, out list))
                foreach (FileMetadata metadata in list)
                    if (path.Equals(metadata.WindowsResourcePath.PathByTrimmingTrailingSlash()))
                        return metadata;
            // A miss returns a new default FileMetadata rather than null, so callers get an object
            // either way.
            return new FileMetadata();
        }

        /// <summary>
        /// Static, so one conversion at a time runs across every TestProxy. The caller checks and
        /// sets it under convertingLock; the delayed task only clears it.
        /// </summary>
        static bool converting = false;
        static readonly object convertingLock = new object();
        public override string GetThumbnail(string path)
        {
            // Input and output are fixed files whatever path is asked for, so every item gets the
            // same thumbnail.
            string input = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "IMG_0166.JPG");
            string output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "IMG_0166.ico");

            // Once the .ico exists it is returned at once, and the pending flag is cleared here
            // too.
            if (File.Exists(output))
            {
                converting = false;
                return output;
            }
            // A conversion is already pending, so no second delayed task is queued. The check and
            // the set are made under one lock, so two callers can't both queue one.
            lock (convertingLock)
            {
                if (converting)
                    return null;

                converting = true;
            }
            // The call itself returns null. After three seconds the continuation runs on the
            // thread pool, converts the image and notifies the cached file; a later call returns
            // the .ico once it exists.
            Task.Delay(3000).ContinueWith(t =>
            {
                logger.Debug("Will convert image icon at ({0})", input);

                IconManager iconMgr = new IconManager();
                if (iconMgr.CreateIconFromFilePath(input))
                {
                    logger.Debug("Did convert image icon at ({0})", input);

                    // The file is looked up by the requested path when the conversion finishes, so
                    // a file no longer in DriveCache gets no notification.
                    DriveFile file = DriveCache.Instance.FileAtPath(path);
                    if (file != null)
                    {
                        logger.Debug("Will notify update");
                        file.NotifyUpdated();
                    }
                }
                else
                    logger.Warn("Failed to conver image icon at ({0})", input);
                // The flag is cleared after success and failure alike, so a later call can queue
                // another attempt.
                converting = false;
            });
            return null;
        }

        /// <summary>
        /// Writes a single-image .ico whose image data is a PNG-encoded bitmap, with a 22-byte
        /// header (6-byte file header plus 16-byte directory entry) placed before it.
        /// </summary>
        bool ConvertToIcon(Stream input, Stream output, int size = 16, bool preserveAspectRatio = false )
        {
            Bitmap inputBitmap = (Bitmap) Image.FromStream(input);
            if(null == inputBitmap)
                return false;
        
            int width = size; 
            int height = size;
            if(preserveAspectRatio){
                width = size;
                // Width stays at size and height scales by integer division: a 4000x3000 input at
                // size 16 gives 3000*16/4000 = 12.
                height = inputBitmap.Height * size / inputBitmap.Width;
            }
            
        
            // The input bitmap is disposed right after resizing and the resized one right after it
            // is saved as PNG, so only the encoded bytes remain.
            Bitmap newBitmap = new Bitmap(inputBitmap, new Size(width, height));
            inputBitmap.Dispose();
            if(null == newBitmap)
                return false;
        
        
            using (MemoryStream memoryStream = new MemoryStream()) {
                newBitmap.Save(memoryStream, ImageFormat.Png);
                newBitmap.Dispose();

                // The writer is never disposed, so the output stream stays open for the caller.
                // Width and height go out as single bytes, where 256 casts to 0, which ICO reads
                // as 256. The offset of 22 is the 6-byte header plus the one 16-byte directory
                // entry, so the PNG bytes follow right after them.
                BinaryWriter writer = new BinaryWriter(output);
                if(null == output || null == writer)
                    return false;
            
                // 0-1 reserved, 0
                writer.Write((byte)0);
                writer.Write((byte)0);
            
                // 2-3 image type, 1 = icon, 2 = cursor
                writer.Write((short)1);
            
                // 4-5 number of images
                writer.Write((short)1);
            
                // 6 image width
                writer.Write((byte)width);
            
                // 7 image height
                writer.Write((byte)height);
            
                // 8 number of colors
                writer.Write((byte)0);
            
                // 9 reserved
                writer.Write((byte)0);
            
                // 10-11 color planes
                writer.Write((short)0);
            
                // 12-13 bits per pixel
                writer.Write((short)32);
            
                // 14-17 size of image data
                writer.Write((int)memoryStream.Length);
            
                // 18-21 offset of image data
                writer.Write(22);
            
                // write image data
                writer.Write(memoryStream.ToArray());
            
                // Flush also flushes the underlying output stream, which matters because the
                // writer itself is never closed.
                writer.Flush();
            }
        
            return true;
        }
        #endregion
    }
}
