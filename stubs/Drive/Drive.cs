// Stand-in for the drive service's COM class, AirMountTypeLib.Drive. The real service is a desktop
// program that talks to phones; this one serves the devices from one folder tree on this machine,
// Constants.MOUNT_PATH (the local mirror the extension reads and writes), where each first-level
// folder is a device. It is built into the extension's assembly, where IDrive is internal.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using Tinker.AirMount;
using Tinker.Kit;

namespace AirMountTypeLib
{
	/// <summary>
	/// One connection to the service, as a COM client gets it from new Drive(); all connections
	/// share the one running service.
	/// </summary>
	internal class Drive : IDrive, IConnectionPointContainer, IConnectionPoint
	{
		public Drive() { DriveService.Connect(); }

		public void Ping() { DriveService.CheckRunning(); }
		public int ContentsOfDirectoryAtPath( string path, out byte[] fileMetadata ) { return DriveService.Contents( path, out fileMetadata ); }
		public int AttributesOfItemAtPath( string path, out byte[] fileMetadata ) { return DriveService.Attributes( path, out fileMetadata ); }
		public string GetMountPath( string path ) { return DriveService.MountPath( path ); }
		public string GetThumbnail( string path ) { return DriveService.Thumbnail( path ); }
		public int CreateItem( string namespacePath, byte[] fileMetadata ) { return DriveService.Create( namespacePath, fileMetadata ); }
		public int DeleteItem( string namespacePath ) { return DriveService.Delete( namespacePath ); }
		public int RenameItem( string namespacePath, string newNamespacePath ) { return DriveService.Move( namespacePath, newNamespacePath, true ); }
		public int MoveItem( string fromNamespacePath, string toNamespacePath ) { return DriveService.Move( fromNamespacePath, toNamespacePath, false ); }
		public void SetDragDropPaths( byte[] namespacePaths ) { DriveService.LogPaths( "drag and drop", namespacePaths ); }
		public void SetOpenPaths( byte[] namespacePaths ) { DriveService.LogPaths( "open", namespacePaths ); }
		public void DropStart( string deviceName, string dropID ) { DriveService.Drop( deviceName, dropID, 0, 0, null, false ); }
		public void DropUpdate( string deviceName, string dropID, uint itemsCount, int progress ) { DriveService.Drop( deviceName, dropID, itemsCount, progress, null, false ); }
		public void DropEnd( string deviceName, string dropID, string error ) { DriveService.Drop( deviceName, dropID, 0, 100, error, true ); }
		public int ReadFile( string filePath, byte[] buffer, out int bytesRead, long offset ) { bytesRead = 0; return 0; }

		public void EnumConnectionPoints( out IEnumConnectionPoints ppEnum ) { ppEnum = null; }
		public void FindConnectionPoint( ref Guid riid, out IConnectionPoint ppCP ) { ppCP = riid == typeof( IDriveEvents ).GUID ? this : null; }
		public void GetConnectionInterface( out Guid pIID ) { pIID = typeof( IDriveEvents ).GUID; }
		public void GetConnectionPointContainer( out IConnectionPointContainer ppCPC ) { ppCPC = this; }
		public void Advise( object pUnkSink, out int pdwCookie ) { pdwCookie = DriveService.Advise( (IDriveEvents)pUnkSink ); }
		public void Unadvise( int dwCookie ) { DriveService.Unadvise( dwCookie ); }
		public void EnumConnections( out IEnumConnections ppEnum ) { ppEnum = null; }
	}

	/// <summary>
	/// The running service. It runs while its content root exists; it watches the tree and sends
	/// its events to every advised sink on a thread of its own, a moment after what caused them.
	/// </summary>
	internal static class DriveService
	{
		private class Transfer
		{
			public string Device;
			public uint Count;
			public int Progress;
			public string Error;
			public bool Ended;
		}

		private const int POLL_MS = 500;
		private const int EVENT_DELAY_MS = 200;
		private static readonly string[] Pictures = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff" };

		private static readonly Logger logger = LogManager.GetLogger( "Drive" );
		private static readonly object sync = new object();
		private static readonly Dictionary<int, IDriveEvents> sinks = new Dictionary<int, IDriveEvents>();
		private static readonly Dictionary<string, string> thumbnails = new Dictionary<string, string>();
		private static readonly Dictionary<string, Transfer> transfers = new Dictionary<string, Transfer>();
		private static readonly BlockingCollection<Tuple<DateTime, Action>> events = new BlockingCollection<Tuple<DateTime, Action>>();
		private static int lastCookie;
		private static Timer poll;
		private static readonly object pollLock = new object();
		private static Dictionary<string, string> snapshot;

		static DriveService()
		{
			new Thread( Deliver ) { IsBackground = true, Name = "Drive events" }.Start();
		}

		private static string Root => Constants.MOUNT_PATH;

		private static string ThumbnailFolder => Constants.MOUNT_PATH + ".thumbnails";

		// ==================================================
		// MARK:				LIFE CYCLE AND EVENTS
		// ==================================================

		public static void Connect()
		{
			lock ( sync )
			{
				CheckRunning();
				if ( poll != null )
					return;
				snapshot = Snapshot();
				poll = new Timer( Poll, null, POLL_MS, POLL_MS );
				logger.Info( "Drive service started at ({0})", Root );
			}
		}

		public static void CheckRunning()
		{
			if ( !Directory.Exists( Root ) )
				throw new COMException( "The drive service is not running", unchecked( (int)0x800706BA ) );
		}

		public static int Advise( IDriveEvents sink )
		{
			lock ( sync )
			{
				sinks[++lastCookie] = sink;
				return lastCookie;
			}
		}

		public static void Unadvise( int cookie )
		{
			lock ( sync )
				sinks.Remove( cookie );
		}

		private static void Raise( Action<IDriveEvents> call )
		{
			List<IDriveEvents> targets;
			lock ( sync )
				targets = sinks.Values.ToList();
			events.Add( Tuple.Create<DateTime, Action>( DateTime.UtcNow.AddMilliseconds( EVENT_DELAY_MS ), () =>
			{
				foreach ( IDriveEvents sink in targets )
				{
					try
					{
						call( sink );
					}
					catch ( Exception e )
					{
						logger.Error( "Event handler failed due to {0}", e.ToString() );
					}
				}
			} ) );
		}

		private static void Deliver()
		{
			foreach ( var e in events.GetConsumingEnumerable() )
			{
				TimeSpan wait = e.Item1 - DateTime.UtcNow;
				if ( wait > TimeSpan.Zero )
					Thread.Sleep( wait );
				e.Item2();
			}
		}

		/// <summary>
		/// Compares the tree with the last look: a changed folder inside a device is updated, a
		/// device folder that is gone is unmounted and its running transfers are cancelled, and a
		/// missing root stops the service.
		/// </summary>
		private static void Poll( object state )
		{
			if ( !Monitor.TryEnter( pollLock ) )
				return;
			try
			{
				if ( !Directory.Exists( Root ) )
				{
					Stop();
					return;
				}
				Dictionary<string, string> now = Snapshot();
				foreach ( var folder in snapshot )
				{
					string[] components = folder.Key.PathComponents();
					if ( components.Length == 1 && !now.ContainsKey( folder.Key ) )
						Unmounted( components[0] );
					else if ( components.Length > 0 && now.TryGetValue( folder.Key, out string signature ) && signature != folder.Value )
						Raise( s => s.ItemUpdated( NamespacePath( components ) ) );
				}
				snapshot = now;
			}
			catch ( Exception e )
			{
				logger.Warn( "Failed to look at ({0}) due to {1}", Root, e.Message );
			}
			finally
			{
				Monitor.Exit( pollLock );
			}
		}

		private static void Unmounted( string device )
		{
			logger.Info( "Device ({0}) unmounted", device );
			Raise( s => s.DeviceUnmounted( NamespacePath( new[] { device } ) ) );
			lock ( sync )
			{
				foreach ( var transfer in transfers.Where( t => t.Value.Device == device && !t.Value.Ended ).ToList() )
				{
					transfer.Value.Ended = true;
					transfer.Value.Error = "Device unmounted";
					Raise( s => s.DropCancelled( transfer.Key ) );
				}
			}
		}

		private static void Stop()
		{
			lock ( sync )
			{
				if ( poll == null )
					return;
				Raise( s => s.ServerStopped() );
				sinks.Clear();
				thumbnails.Clear();
				transfers.Clear();
				poll.Dispose();
				poll = null;
			}
			logger.Info( "Drive service stopped: ({0}) is gone", Root );
		}

		/// <summary>Every folder of the tree by its relative path, with a line for each entry.</summary>
		private static Dictionary<string, string> Snapshot()
		{
			var folders = new Dictionary<string, string>();
			var pending = new Stack<string>( new[] { string.Empty } );
			while ( pending.Count > 0 )
			{
				string relative = pending.Pop();
				var entries = new StringBuilder();
				foreach ( FileSystemInfo info in new DirectoryInfo( Path.Combine( Root, relative ) ).GetFileSystemInfos().OrderBy( i => i.Name, StringComparer.Ordinal ) )
				{
					bool isFolder = info is DirectoryInfo;
					entries.Append( $"{info.Name}|{isFolder}|{( isFolder ? 0 : ( (FileInfo)info ).Length )}|{info.LastWriteTimeUtc.Ticks}\n" );
					if ( isFolder )
						pending.Push( relative.Length == 0 ? info.Name : relative + "/" + info.Name );
				}
				folders[relative] = entries.ToString();
			}
			return folders;
		}

		// ==================================================
		// MARK:				PATHS AND METADATA
		// ==================================================

		private static string DiskPath( string namespacePath )
		{
			return Path.Combine( new[] { Root }.Concat( namespacePath.PathComponents() ).ToArray() );
		}

		private static string NamespacePath( IEnumerable<string> components )
		{
			return components.Aggregate( "\\", Path.Combine );
		}

		private static FileSystemInfo Existing( string diskPath )
		{
			if ( Directory.Exists( diskPath ) )
				return new DirectoryInfo( diskPath );
			return File.Exists( diskPath ) ? new FileInfo( diskPath ) : null;
		}

		private static bool Writable( FileSystemInfo info )
		{
			return ( info.Attributes & FileAttributes.ReadOnly ) == 0;
		}

		/// <summary>
		/// What the file system lets the user do: a device is only listed; below it a writable
		/// folder takes files and folders, and a writable parent lets the item be renamed or
		/// deleted.
		/// </summary>
		private static FilesystemPermission Permission( string[] components, FileSystemInfo info )
		{
			if ( components.Length <= 1 )
				return FilesystemPermission.READ_ONLY;
			FilesystemPermission permission = FilesystemPermission.Read;
			if ( Writable( info ) )
				permission |= FilesystemPermission.Write;
			if ( info is DirectoryInfo && Writable( info ) )
				permission |= FilesystemPermission.WRITE_FILES | FilesystemPermission.WRITE_FOLDERS;
			if ( Writable( new DirectoryInfo( Path.GetDirectoryName( info.FullName ) ) ) )
				permission |= FilesystemPermission.DELETE | FilesystemPermission.RENAME;
			return permission;
		}

		private static FileMetadata Metadata( string[] components, FileSystemInfo info )
		{
			bool isFolder = info is DirectoryInfo;
			string resourcePath = "/" + string.Join( "/", components ) + ( isFolder && components.Length > 0 ? "/" : string.Empty );
			return new FileMetadata
			{
				Identifier = resourcePath,
				ResourcePath = resourcePath,
				ModificationDate = info.LastWriteTimeUtc,
				FileSize = isFolder ? 0 : ( (FileInfo)info ).Length,
				Permission = Permission( components, info )
			};
		}

		// ==================================================
		// MARK:				OPERATIONS
		// ==================================================

		public static int Contents( string path, out byte[] fileMetadata )
		{
			CheckRunning();
			fileMetadata = null;
			string[] components = path.PathComponents();
			string folder = DiskPath( path );
			if ( !Directory.Exists( folder ) )
				return 1;
			var items = new List<string>();
			foreach ( FileSystemInfo info in new DirectoryInfo( folder ).GetFileSystemInfos().OrderBy( i => i.Name, StringComparer.Ordinal ) )
			{
				if ( components.Length == 0 && !( info is DirectoryInfo ) )
					continue;
				items.Add( Encoding.UTF8.GetString( Metadata( components.Concat( new[] { info.Name } ).ToArray(), info ).JsonData ) );
			}
			fileMetadata = Encoding.UTF8.GetBytes( JsonConvert.SerializeObject( items ) );
			return 0;
		}

		public static int Attributes( string path, out byte[] fileMetadata )
		{
			CheckRunning();
			FileSystemInfo info = Existing( DiskPath( path ) );
			fileMetadata = info == null ? null : Metadata( path.PathComponents(), info ).JsonData;
			return info == null ? 1 : 0;
		}

		public static string MountPath( string path )
		{
			CheckRunning();
			string diskPath = DiskPath( path );
			return Existing( diskPath ) == null ? null : diskPath;
		}

		/// <summary>
		/// A picture's thumbnail is made in the background from a copy in the service's own
		/// thumbnail folder; until it is ready the answer is null, then IconReady tells the sinks.
		/// </summary>
		public static string Thumbnail( string path )
		{
			CheckRunning();
			string file = DiskPath( path );
			if ( !Pictures.Contains( Path.GetExtension( file ).ToLowerInvariant() ) || !File.Exists( file ) )
				return null;
			lock ( sync )
			{
				if ( thumbnails.TryGetValue( file, out string icon ) )
					return icon;
				thumbnails[file] = null;
			}
			Task.Run( () =>
			{
				Directory.CreateDirectory( ThumbnailFolder );
				string copy = Path.Combine( ThumbnailFolder, Guid.NewGuid() + Path.GetExtension( file ) );
				File.Copy( file, copy );
				string icon = new IconManager().CreateIconFromFilePath( copy ) ? Path.ChangeExtension( copy, "ico" ) : null;
				lock ( sync )
				{
					if ( icon == null )
						thumbnails.Remove( file );
					else
						thumbnails[file] = icon;
				}
				if ( icon != null )
					Raise( s => s.IconReady( path, icon ) );
			} );
			return null;
		}

		public static int Create( string namespacePath, byte[] fileMetadata )
		{
			CheckRunning();
			var metadata = new FileMetadata( fileMetadata );
			string diskPath = DiskPath( namespacePath );
			string error = Refusal( namespacePath, null );
			if ( error == null )
			{
				try
				{
					if ( metadata.IsDirectory )
						Directory.CreateDirectory( diskPath );
					else
						File.Create( diskPath ).Dispose();
					metadata = Metadata( namespacePath.PathComponents(), Existing( diskPath ) );
				}
				catch ( Exception e )
				{
					error = e.Message;
				}
			}
			byte[] data = metadata.JsonData;
			Raise( s => s.ItemCreated( namespacePath, data, error ) );
			return 0;
		}

		public static int Delete( string namespacePath )
		{
			CheckRunning();
			FileSystemInfo info = Existing( DiskPath( namespacePath ) );
			string error = info == null ? Missing( namespacePath ) : null;
			try
			{
				if ( info is DirectoryInfo )
					( (DirectoryInfo)info ).Delete( true );
				else
					info?.Delete();
			}
			catch ( Exception e )
			{
				error = e.Message;
			}
			Raise( s => s.ItemDeleted( namespacePath, error ) );
			return 0;
		}

		/// <summary>A rename and a move are the same on disk; only the event that reports them differs.</summary>
		public static int Move( string from, string to, bool rename )
		{
			CheckRunning();
			string error = Refusal( to, from );
			if ( error == null )
			{
				try
				{
					if ( Existing( DiskPath( from ) ) is DirectoryInfo )
						Directory.Move( DiskPath( from ), DiskPath( to ) );
					else
						File.Move( DiskPath( from ), DiskPath( to ) );
				}
				catch ( Exception e )
				{
					error = e.Message;
				}
			}
			if ( rename )
				Raise( s => s.ItemRenamed( from, to, error ) );
			else
				Raise( s => s.ItemMoved( from, to, error ) );
			return 0;
		}

		/// <summary>Why an item can't be made at target (from source, if one is given), or null.</summary>
		private static string Refusal( string target, string source )
		{
			string folder = Path.GetDirectoryName( DiskPath( target ) );
			if ( source != null && Existing( DiskPath( source ) ) == null )
				return Missing( source );
			if ( !Directory.Exists( folder ) )
				return $"The folder \"{Path.GetFileName( folder )}\" does not exist";
			if ( Existing( DiskPath( target ) ) != null )
				return $"An item named \"{target.LastPathComponent()}\" already exists";
			return null;
		}

		private static string Missing( string namespacePath )
		{
			return $"The item \"{namespacePath.LastPathComponent()}\" does not exist";
		}

		/// <summary>The content is already local, so the paths are only logged.</summary>
		public static void LogPaths( string purpose, byte[] namespacePaths )
		{
			CheckRunning();
			string[] paths = JsonConvert.DeserializeObject<string[]>( Encoding.UTF8.GetString( namespacePaths ) );
			logger.Info( "Set {0} paths: {1}", purpose, paths.ToList().PrettyPrint() );
		}

		public static void Drop( string device, string dropID, uint count, int progress, string error, bool end )
		{
			CheckRunning();
			bool start;
			lock ( sync )
			{
				start = !transfers.TryGetValue( dropID, out Transfer transfer );
				if ( start )
					transfers[dropID] = transfer = new Transfer { Device = device };
				transfer.Count = Math.Max( transfer.Count, count );
				transfer.Progress = progress;
				transfer.Error = error;
				transfer.Ended = end;
			}
			logger.Log( start || end ? LogLevel.Info : LogLevel.Debug, "Drop ({0}) to device ({1}): {2}",
				dropID, device, start ? "started" : !end ? $"{count} items, {progress}%" : string.IsNullOrEmpty( error ) ? "ended" : "failed: " + error );
		}
	}
}
