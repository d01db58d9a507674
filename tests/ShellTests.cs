/*
 * Checks the extension as Explorer's shell sees it, using the shared host and mount from World.
 * The tests cover registration targets, folder listings with their columns and attributes,
 * typed-path resolution, and item ids that are saved and restored after the drive cache is
 * emptied. They also cover the test proxy's contents and the context-menu verbs that each
 * selection gets. Listings and menus are compared as printed text, so column order, separators and
 * sort order are part of what is tested.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using LogicNP.EZNamespaceExtensions;
using Tinker.Kit;
using Xunit;
using static Tinker.AirMount.Tests.World;

namespace Tinker.AirMount.Tests
{
	/// <summary>Jobs 1, 2, 3, 4 and 7: registering, browsing, typed paths, saved ids, context menus.</summary>
	public class ShellTests
	{
		[Fact]
		public void RegisteringShowsTheRootAndUnregisteringRemovesIt()
		{
			Assert.Equal( typeof( DriveFolder ), NSEFolder.RegisteredType );
			NSETargetInfo[] targets = Host.Root.GetNSETargetInfoEx();
			// Two targets are expected in this order, both named "AirMount" with the root icon,
			// and the second is tied to the file-system folder path.
			Assert.Equal( new[] { NSETarget.NamespaceRootFolder, NSETarget.ShellFolderFromPath }, targets.Select( t => t.Target ).ToArray() );
			Assert.All( targets, t => Assert.Equal( ( "AirMount", "AirMount", Constants.ROOT_FOLDER_ICON_PATH ), ( t.Name, t.InfoTip, t.IconFile ) ) );
			Assert.Equal( Constants.FILE_SYSTEM_FOLDER_PATH, targets[1].FileSystemFolder );

			Assert.Contains( "registered: nothing", Run( "unregister" ) );
			// Registration is restored through the private static Register method, because every
			// later test needs the extension registered on the shared host.
			typeof( DriveFolder ).GetMethod( "Register", BindingFlags.Static | BindingFlags.NonPublic ).Invoke( null, new object[] { typeof( DriveFolder ) } );
			Assert.Equal( typeof( DriveFolder ), NSEFolder.RegisteredType );
		}

		[Fact]
		public void BrowsingListsDevicesThenFoldersAndFilesWithTheirColumns()
		{
			Make( "B2/Drive/Sub/" );
			Make( "B2/Drive/big.txt", new string( 'x', 3 * 1024 ) );
			Make( "B2/Drive/empty.txt", "" );

			Assert.Matches( "\nB2 \\|  \\| Folder \\| [^|]+ \\| ReadOnly, Browsable,", Run( "list /" ) );
			// Sorting by size puts the folder first, then the 0-byte file, then the 3072-byte
			// file, which is shown as "3 KB".
			Assert.Matches( "\nSub \\|  \\| Folder \\| [^|]+ \\| CanCopy, Storage, CanRename, CanDelete, DropTarget, Browsable.*\n" +
				"empty.txt \\| 0 bytes \\| TXT File \\| [^|]+ \\| CanCopy, CanRename, CanDelete, FileSystem\n" +
				"big.txt \\| 3 KB \\| TXT File \\|", Run( "list /B2/Drive Size" ) );
			Assert.Matches( "\nbig.txt .*\nempty.txt ", Run( "list /B2/Drive Name" ) );

			string info = Run( "info /B2/Drive/big.txt" );
			// The address bar shows the file-system folder path followed by the namespace path.
			Assert.Contains( "address bar: " + Constants.FILE_SYSTEM_FOLDER_PATH + Ns( "B2", "Drive", "big.txt" ) + "\n", info );
			Assert.Contains( "parsing: " + Path.Combine( Mount, "B2/Drive/big.txt" ) + "\n", info );
			Assert.Contains( "info tip: " + Ns( "B2", "Drive", "big.txt" ) + "\n", info );
			Assert.Contains( "file descriptor: big.txt, 3072 bytes, Normal", info );
		}

		[Fact]
		public void ATypedPathResolvesOneNameAtATime()
		{
			Make( "R3/Drive/x.txt" );
			NSEItem item = Host.Resolve( "/R3/Drive/x.txt" );
			Assert.Equal( Ns( "R3", "Drive", "x.txt" ), Assert.IsType<DriveFile>( item ).fullPath );
			// Forward-slash and backslash forms must resolve to the very same item instance.
			Assert.Same( item, Host.Resolve( "R3\\Drive\\x.txt" ) );

			int mark = Mark;
			Assert.False( Host.Run( "info /R3/Drive/nothing.txt" ) );
			// The error names only the part of the path that failed to resolve.
			Assert.Contains( "error: \"nothing.txt\" not found", Printed( mark ) );
		}

		[Fact]
		public void SavedItemIdsComeBackAfterTheCacheIsLost()
		{
			Make( "I4/Drive/Sub/" );
			Make( "I4/Drive/f.txt", "12345" );
			var folder = (DriveFolder)Host.Folder( "/I4/Drive" );
			byte[][] ids = folder.EnumerateChildren().Select( item =>
			{
				var stream = new MemoryStream();
				item.Serialize( new BinaryWriter( stream ) );
				return stream.ToArray();
			} ).ToArray();

			// After the cache is emptied, each saved id must rebuild its item, folder first and
			// then the file, with name, size and permissions intact.
			DriveCache.Instance.EmptyCache();
			NSEItem[] back = ids.Select( id => folder.DeserializeChild( new BinaryReader( new MemoryStream( id ) ) ) ).ToArray();
			Assert.Equal( Ns( "I4", "Drive", "Sub" ), Assert.IsType<DriveFolder>( back[0] ).fullPath );
			var file = Assert.IsType<DriveFile>( back[1] );
			Assert.Equal( ( "f.txt", 5L, FilesystemPermission.Read | FilesystemPermission.Write | FilesystemPermission.DELETE | FilesystemPermission.RENAME ), ( file.name, file.size, file.permission ) );
			// The rebuilt file must also be put back in the cache.
			Assert.Same( file, DriveCache.Instance.FileAtPath( Ns( "I4", "Drive", "f.txt" ) ) );

			// With its first byte changed to 2, the id is refused and null comes back.
			ids[1][0] = 2;
			Assert.Null( folder.DeserializeChild( new BinaryReader( new MemoryStream( ids[1] ) ) ) );
		}

		[Fact]
		public void TheTestProxyFindsItsDevicesAndFilesWithoutTheSamplePicture()
		{
			var proxy = new TestProxy();
			// Backslash paths come back as resource paths with forward slashes and a trailing
			// slash.
			Assert.Equal( "/Jordan's iPhone/", proxy.AttributesOfItem( "\\Jordan's iPhone" ).ResourcePath );
			Assert.Equal( "/Jordan's iPhone/Drive/", proxy.AttributesOfItem( "\\Jordan's iPhone\\Drive" ).ResourcePath );
			Assert.Equal( 1024, proxy.AttributesOfItem( "\\Jordan's iPhone\\Drive\\sample.pdf" ).FileSize );
		}

		[Fact]
		public void ContextMenusFollowThePermissions()
		{
			Make( "M7/Drive/a.txt" );
			Make( "M7/Drive/b.txt" );
			// A folder's background menu has only New Folder, and a device opened as a folder has
			// no menu. One file gets every verb, two files lose Open and Rename, and a device
			// selected at the root gets Open and Copy.
			Assert.Equal( "----\nNew Folder (NewFolder)\n", Run( "menu /M7/Drive" ) );
			Assert.Equal( "", Run( "menu /M7" ) );
			Assert.Equal( "Open (open)\n----\nCopy (copy)\nDelete (delete)\nRename (rename)\n", Run( "menu /M7/Drive a.txt" ) );
			Assert.Equal( "Copy (copy)\nDelete (delete)\n", Run( "menu /M7/Drive a.txt b.txt" ) );
			Assert.Equal( "Open (open)\n----\nCopy (copy)\n", Run( "menu / M7" ) );
		}
	}
}
