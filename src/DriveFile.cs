using LogicNP.EZNamespaceExtensions;
using NLog;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Tinker.Kit;

namespace Tinker.AirMount
{
	/// <summary>
	/// Used to represent a file on the remote drive and to expose the file to Windows Explorer
	/// </summary>
	public class DriveFile : NSEItem
	{
		/// <summary>
		/// The logger name carries the library version, so log lines from different builds can be
		/// told apart; if the version can't be read it falls back to the bare type name.
		/// </summary>
		private static Logger logger = LogManager.GetLogger( nameof( DriveFile ) + LibraryInfo.LibVersion );

		internal string name;
		internal string fullPath;
		internal long size;
		internal DateTime modified;
		internal DateTime thumbnailModified;
		internal FilesystemPermission permission;
		internal string thumbnailPath;
		/// <summary>
		/// Local copy of the file under Constants.MOUNT_PATH; GetMirrorPath builds this path from
		/// fullPath rather than reading the field.
		/// </summary>
		internal string mirrorPath;

		public DriveFile( string path )
		{
			fullPath = path;
			name = Path.GetFileName( path );
		}

		public DriveFile( string parentFolder, string name, long size, DateTime modified )
		{
			this.fullPath = Path.Combine( parentFolder, name );
			this.name = name;
			this.size = size;
			this.modified = modified;
		}

		//
		// GetIcon
		//
		// Returns the icon for the given selection.
		//

		public override void GetIconFileAndIndex( GetIconFileAndIndexEventArgs e )
		{
			// Explorer always calls this override before GetThumbnail.
			// If the Preview pane or Thumbnail View are visible,
			// Explorer will also call GetThumbnail.
			// Do the extraction in GetThumbnail so the user is not inconvenienced by many Internet requests in the Preview pane

			if ( Constants.ENABLE_GET_THUMBNAIL_HOOK )
			{
				// Tell Explorer to use an index into the system image list
				e.IconExtractMode = IconExtractMode.SystemImageListIndex;

				// Get the system icon for the file's extension
				e.IconIndex = Utils.GetSystemIconIndexFromExtension( System.IO.Path.GetExtension( fullPath ), GetSystemIconIndexFlags.None );
			}
			else
			{
				// Only reached when the thumbnail hook is off: media files get their thumbnail as
				// the icon, and other files get the system icon for their extension.
				if ( IsMediaFile() )
				{
					// If the thumbnail path from the previous session still exists, reuse it
					thumbnailPath = IsThumbnailReady() ? thumbnailPath : DriveBrowser.Instance.GetThumbnail( fullPath );
					// If no thumbnail could be fetched, no icon mode is set and Explorer falls
					// back to its default icon.
					if ( IsThumbnailReady() )
					{
						// The thumbnail is ready, extract icon as usual
						e.IconExtractMode = IconExtractMode.ExtractFromFile;
						e.IconFile = this.thumbnailPath;
						e.IconIndex = 0;
					}
				}
				else
				{
					e.IconExtractMode = IconExtractMode.SystemImageListIndex;
					e.IconIndex = Utils.GetSystemIconIndexFromExtension( System.IO.Path.GetExtension( fullPath ), GetSystemIconIndexFlags.None );
				}
			}
		}

		/// <summary>
		/// Both sizes load from the same thumbnail file. If thumbnailPath is null or the file is
		/// gone, the load fails, depending on what LoadIconFromFile does with a bad path.
		/// </summary>
		public override void GetIcons( GetIconsEventArgs e )
		{
			// Use the thumbnail as the icons
			e.HLargeIcon = Utils.LoadIconFromFile( this.thumbnailPath, 0, 0 );
			e.HSmallIcon = Utils.LoadIconFromFile( this.thumbnailPath, 0, 0 );
		}

		//
		// GetThumbnailCachingPolicy
		//
		// Returns the thumbnail caching policy for the given item.  EZNamespace
		// uses the policy and current thumbnail date/timestamp to determine whether
		// to call GetThumbnail.
		//

		public override CachingPolicy GetThumbnailCachingPolicy()
		{
			// Explorer only calls GetThumbnail again when GetThumbnailDateTimeStamp changes, so
			// thumbnailModified has to move forward whenever the thumbnail file is replaced.
			return CachingPolicy.DateTimeStamp;
		}

		//
		// GetThumbnailDateTimeStamp
		//
		// Returns the date/timestamp for the thumbnail of the given item.
		// Because policy is CachingPolicy.DateTimeStamp, EZNamespace uses this
		// value and the policy to figure out whether to call GetThumbnail.
		//

		public override DateTime GetThumbnailDateTimeStamp()
		{
			return this.thumbnailModified;
		}

		//
		// GetThumbnail
		//
		// Returns the thumbnail for the given item.  You can return null and EZNamespace will
		// automatically stick the default document thumbnail into the cache.
		//

		public override void GetThumbnail( GetThumbnailEventArgs e )
		{
			logger.Info( "GetThumbnail: {0}", fullPath );

			string thumbnailFilePath = DriveBrowser.Instance.GetThumbnail( fullPath );
			if ( string.IsNullOrEmpty( thumbnailFilePath ) )
			{
				logger.Error( "GetThumbnail: Unable to get thumbnail {0}", fullPath );
				return;
			}

			// The source bitmap is scaled to the size Explorer asks for and then disposed, so the
			// thumbnail file isn't left locked. The Bitmap constructor throws on a bad image
			// rather than returning null.
			Bitmap bitmap = new Bitmap( thumbnailFilePath );
			if ( bitmap != null )
			{
				e.Thumbnail = new Bitmap( bitmap, e.Width, e.Height );
				bitmap.Dispose();
			}
		}

		//
		// GetXPTaskPaneColumnIndices
		//

		public override int[] GetXPTaskPaneColumnIndices()
		{
			// Indices match the GetColumnValueEx columns: 0 name, 1 size, 2 type, 3 date modified.
			// The tile view leaves out the name.
			return new int[] { 0, 1, 2, 3 };
		}

		//
		// GetTileViewColumnIndices
		//

		public override int[] GetTileViewColumnIndices()
		{
			return new int[] { 1, 2, 3 };
		}

		//
		// GetPreviewDetailsColumnIndices
		//

		public override int[] GetPreviewDetailsColumnIndices()
		{
			return new int[] { 0, 1, 2, 3 };
		}

		//
		// IsValid
		//
		// Returns whether or not the item is still valid.  EZNamespace uses this
		// to invalidate outdated items in the item cache and then call GetNSEItem
		// again.
		//

		public override bool IsValid()
		{
			logger.Debug( "IsValid: File ({0})", this.fullPath );

			// Items are never invalidated here, so cached entries stay in use until they are
			// uncached, as OnChangeName does.
			return true;
		}

		//
		// GetInfoTip
		//
		// Returns tooltip text for the given item.
		//

		public override string GetInfoTip()
		{
			return this.fullPath;
		}

		public override void Serialize( BinaryWriter writer )
		{
			// The version byte must stay first, so any reader can choose the layout before it
			// reads the remaining fields. Field order is fixed: new fields go at the end under a
			// new version.
			writer.Write( (byte)1 ); // serialization version ID, so we can edit this later and support old formats
			writer.Write( (byte)Constants.FILE_TYPE );
			writer.Write( name );
			writer.Write( modified.Ticks );
			writer.Write( thumbnailModified.Ticks );
			writer.Write( size );
			writer.Write( (long)permission ); // FilesystemPermission
			// BinaryWriter.Write(string) throws on null, so null paths are written as empty
			// strings.
			writer.Write( string.IsNullOrEmpty( thumbnailPath ) ? string.Empty : thumbnailPath );
			writer.Write( string.IsNullOrEmpty( mirrorPath ) ? string.Empty : mirrorPath );
		}

		//
		// GetAttributes
		//
		// This method uses the passed flags to determine which explorer item attributes to retrieve
		//

		public override NSEItemAttributes GetAttributes( NSEItemAttributes attributes )
		{
			NSEItemAttributes attribs = NSEItemAttributes.FileSystem;

			// An item with no permission info is shown read-only but can still be copied, because
			// CanCopy is added on every path below.
			if ( permission == FilesystemPermission.NotAvailable )
			{
				attribs |= NSEItemAttributes.ReadOnly;
			}
			else
			{
				// Delete rights come from the Read bit and rename rights from the Write bit.
				if ( ( permission & FilesystemPermission.Read ) == FilesystemPermission.Read )
				{
					attribs |= NSEItemAttributes.CanDelete;
				}

				if ( ( permission & FilesystemPermission.Write ) == FilesystemPermission.Write )
				{
					attribs |= NSEItemAttributes.CanRename;
				}
			}

			attribs |= NSEItemAttributes.CanCopy;

			return attribs;
		}

		public override bool GetColumnValueEx( ref VARIANT value,
			ShellColumn column )
		{
			if ( column.Index == 0 )
			{ // Name column
				value.SetValue( name );
				return true;
			}
			else if ( column.Index == 1 )
			{ // Size column
				// Explorer asks for a string when it wants display text, so the size goes out
				// formatted (for example "2 MB"). Any other type gets the raw byte count, which
				// keeps numeric sorting correct.
				if ( value.vt == VarType.VT_BSTR )
				{
					value.SetValue( SizeStrFromLength( size ) );
				}
				else
				{
					value.SetValue( size );
				}
				return true;
			}
			else if ( column.Index == 2 )
			{ // type of file
				// The type is looked up from the mirror path, but CompareTo sorts by the extension
				// of fullPath.
				value.SetValue( Utils.GetFileType( GetMirrorPath() ) );
				return true;
			}
			else if ( column.Index == 3 )
			{ // Date Modified column
				if ( value.vt == VarType.VT_BSTR )
				{
					// Modified times are kept in UTC-convertible form and are turned into local
					// time only when shown as text.
					value.SetValue( modified.ToLocalTime().ToString() );
				}
				else
				{
					value.SetValue( modified, true );
				}
				return true;
			}
			return false;
		}

		public override int CompareTo( NSEItem item2, ShellColumn column )
		{
			// In default view style, we will get two DriveFiles sorted by file size 
			// if current view is sorted by Filetype, further sort by file size is fine
			if ( !( item2 is DriveFile ) )
			{
				// A DriveFile always sorts after anything that isn't a DriveFile, such as folders.
				return 1;
			}

			DriveFile df = item2 as DriveFile;

			if ( column.Index == 0 )
				return name.CompareTo( df.name );

			// In default view style, size is numeric sorted
			if ( column.Index == 1 )
				return size.CompareTo( df.size );

			// In default view style, Type is alphanumeric sorted
			if ( column.Index == 2 )
			{
				string t1 = Utils.GetFileTypeFromExtension( this.fullPath );
				string t2 = Utils.GetFileTypeFromExtension( df.fullPath );
				return ( t1.CompareTo( t2 ) );
			}

			if ( column.Index == 3 )
				return modified.CompareTo( df.modified );

			return 0;
		}

		//
		// ToString
		//

		public override string ToString()
		{
			return this.fullPath;
		}

		//
		// GetDisplayName
		//

		public override string GetDisplayName()
		{
			return name;
		}

		//
		// GetDisplayNameEx
		//

		public override string GetDisplayNameEx( DisplayNameFlags flags )
		{
			// Full paths come back only when the name isn't asked for relative to its folder. The
			// address bar gets the user-visible folder path, and parsing gets the local mirror
			// path.
			if ( ( flags & DisplayNameFlags.InFolder ) == 0 )
			{
				if ( ( flags & DisplayNameFlags.ForAddressBar ) != 0 )
				{
					return GetPathForAddressBar();
				}
				else if ( ( flags & DisplayNameFlags.ForParsing ) != 0 )
				{
					return GetPathForParsing();
				}
			}
			return GetDisplayName();
		}

		//
		// GetFileDescriptor
		//
		// Returns a FileDescriptor for the DriveFile
		//

		public override FileDescriptor GetFileDescriptor()
		{
			logger.Debug( "GetFileDescriptor: {0}", this.fullPath );

			FileDescriptor fd = new FileDescriptor();
			fd.FileName = name;
			fd.Attributes = FileAttributes.Normal;
			fd.CreationTime = modified;
			fd.FileSize = size;
			fd.LastAccessTime = modified;
			fd.LastWriteTime = modified;
			return fd;
		}

		/// <summary>
		/// Returns the stream of the file handled by this namespace item.
		/// </summary>
		/// <returns></returns>
		public override Stream GetStream()
		{
			logger.Debug( "GetStream: {0}", this.fullPath );

			try
			{
				// If the mirror copy can't be opened, the base implementation supplies the stream.
				return File.OpenRead( this.GetMirrorPath() );
			}
			catch ( Exception e )
			{
				logger.Warn( "GetStream: Problem getting stream {0} due to {1}", this.fullPath, e.Message );
			}
			return base.GetStream();
		}

		public override bool OnChangeName( ChangeNameEventArgs e )
		{
			try
			{
				if ( string.IsNullOrEmpty( e.NewName ) )
				{
					return false;
				}

				string dirName = Path.GetDirectoryName( this.fullPath );
				if ( string.IsNullOrEmpty( dirName ) )
				{
					return false;
				}

				// The rename stays inside the same parent folder, and a name given with separators
				// is combined as it stands.
				string newpath = Path.Combine( dirName, e.NewName );

				// Notify the device to rename the item. Mirror path is not changed by device.                      
				DriveBrowser.Instance.RenameItem( this.fullPath, newpath );

				// Uncache the existing item and cache it as with the new name
				DriveCache.Instance.UncacheFileAtPath( this.fullPath );
				// The cache is re-keyed before fullPath changes, because UncacheFileAtPath needs
				// the old path. If RenameItem throws, neither the cache nor the fields change.
				DriveCache.Instance.CacheFileAtPath( newpath, this );

				logger.Info( "({0}) is renamed to ({1})", this.fullPath, newpath );

				this.fullPath = newpath;
				name = e.NewName;

				// Returning true notifies the namespace item of a rename
				return true;
			}
			catch ( Exception exception )
			{
				logger.Warn( "Failed to rename ({0}) to ({1}) due to {2}", this.fullPath, e.NewName, exception.Message );
			}

			return false;
		}

		internal string GetMirrorPath()
		{
			try
			{
				// The leading slash is trimmed because Path.Combine would treat a rooted second
				// argument as the whole result and drop MOUNT_PATH. On failure the remote path
				// itself is returned.
				return Path.Combine( Constants.MOUNT_PATH, this.fullPath.PathByTrimmingLeadingSlash() );
			}
			catch ( Exception e )
			{
				logger.Error( "GetMountPath: Failed to construct the mirror path for ({0}) due to {1}", this.fullPath, e.Message );
				return this.fullPath;
			}
		}

		internal string GetPathForParsing()
		{
			return GetMirrorPath();
		}

		internal string GetPathForAddressBar()
		{
			return Constants.FILE_SYSTEM_FOLDER_PATH + this.fullPath;
		}

		/// <summary>
		/// Whole-unit truncation with 1024 as the base, for example 1,572,864 bytes becomes 1536 KB
		/// and then "1 MB". Anything from 1 to 1023 bytes shows as "0 KB".
		/// </summary>
		private string SizeStrFromLength( long length )
		{
			if ( length <= 0 )
			{
				return "0 bytes";
			}

			length = length / 1024;
			if ( length < 1024 )
			{
				return length.ToString() + " KB";
			}

			length = length / 1024;
			if ( length < 1024 )
			{
				return length.ToString() + " MB";
			}

			return ( length / 1024 ).ToString() + " GB";
		}

		#region Hook for get thumbnail procedure

		private bool IsMediaFile()
		{
			// Every file outside the "\Drive" area (after the first path component) counts as
			// media. Inside it, only these image and video extensions do, compared
			// case-insensitively.
			if ( !this.fullPath.PathByTrimmingFirstComponent().StartsWith( "\\Drive" ) )
			{
				return true;
			}

			string extension = Path.GetExtension( this.fullPath );
			return ( extension.Equals( ".jpg", StringComparison.OrdinalIgnoreCase ) ||
				   extension.Equals( ".png", StringComparison.OrdinalIgnoreCase ) ||
				   extension.Equals( ".jpeg", StringComparison.OrdinalIgnoreCase ) ||
				   extension.Equals( ".tiff", StringComparison.OrdinalIgnoreCase ) ||
				   extension.Equals( ".bmp", StringComparison.OrdinalIgnoreCase ) ||
				   extension.Equals( ".gif", StringComparison.OrdinalIgnoreCase ) ||
				   extension.Equals( ".mov", StringComparison.OrdinalIgnoreCase ) ||
				   extension.Equals( ".avi", StringComparison.OrdinalIgnoreCase ) ||
				   extension.Equals( ".mpeg", StringComparison.OrdinalIgnoreCase ) ||
				   extension.Equals( ".mp4", StringComparison.OrdinalIgnoreCase ) ||
				   extension.Equals( ".3gp", StringComparison.OrdinalIgnoreCase ) );
		}

		private bool IsThumbnailReady()
		{
			if ( string.IsNullOrEmpty( thumbnailPath ) )
			{
				return false;
			}

			// A stored path alone isn't enough, because the file may have been removed since the
			// last session.
			return File.Exists( thumbnailPath );
		}

		#endregion

		#region Win32API

		[DllImport( "user32.dll", CharSet = CharSet.Auto, SetLastError = true )]
		internal static extern IntPtr LoadImage( IntPtr hinst, string lpszName, int uType, int cxDesired, int cyDesired, int fuLoad );

		#endregion
	}
}
