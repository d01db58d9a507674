/*
 * Drives drag and drop through the Host: dragging out to a disk folder, the effect DragEnter
 * offers for each kind of source and target, drops from disk by path and by contents, moves within
 * a device, copies across devices, and a copy cancelled by removing its target. Effects are read
 * from DragEnter alone. Whole drops run as Host commands and are checked in the mirror files under
 * Mount and in logged progress lines.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LogicNP.EZNamespaceExtensions;
using Tinker.Kit;
using Xunit;
using static Tinker.AirMount.Tests.World;

namespace Tinker.AirMount.Tests
{
	/// <summary>Jobs 12 to 16: dragging out, drag over, dropping from disk, within and across devices.</summary>
	public class DragDropTests
	{
		/// <summary>
		/// Creates a folder under Base/disk when text is null; otherwise it creates the parent and
		/// writes a file with that text. It returns the path either way. For example,
		/// Disk("in14/dir/d.txt", "D") creates in14/dir and d.txt, and the caller drops the
		/// directory.
		/// </summary>
		private static string Disk( string name, string text = null )
		{
			string path = Path.Combine( Base, "disk", name );
			Directory.CreateDirectory( text == null ? path : Path.GetDirectoryName( path ) );
			if ( text != null )
				File.WriteAllText( path, text );
			return path;
		}

		[Fact]
		public void DraggingOutCopiesTheMirrorFilesAndAMoveTakesAwayTheSources()
		{
			Make( "O12/Drive/a.txt", "A" );
			Make( "O12/Drive/Sub/in.txt", "I" );
			Make( "O12/Drive/m.txt", "M" );
			string target = Disk( "out12" );
			Run( $"dragout /O12/Drive a.txt Sub to \"{target}\"" );
			Assert.Equal( "A", File.ReadAllText( Path.Combine( target, "a.txt" ) ) );
			Assert.Equal( "I", File.ReadAllText( Path.Combine( target, "Sub/in.txt" ) ) );
			// Exactly one log line is expected, and it lists only Sub's path as a drag and drop
			// path.
			Assert.Single( Log( $"Set drag and drop paths: [{Ns( "O12", "Drive", "Sub" )}]" ) );

			// A move removes the source, so the shell is told to remove m.txt.
			Assert.Contains( "[shell] remove: \"m.txt\"", Run( $"dragout /O12/Drive m.txt to \"{target}\" move" ) );
			Assert.Equal( "M", File.ReadAllText( Path.Combine( target, "m.txt" ) ) );
			Assert.False( File.Exists( Path.Combine( Mount, "O12/Drive/m.txt" ) ) );
			Assert.Null( DriveCache.Instance.ItemAtPath( Ns( "O12", "Drive", "m.txt" ) ) );
		}

		/// <summary>
		/// Runs only DragEnter and returns the offered effect; nothing is dropped.
		/// </summary>
		private static DragDropEffects Enter( string folder, NSEDataObject data )
		{
			var e = new NSEDragEventArgs { Data = data };
			Host.Folder( folder ).DragEnter( e );
			return e.Effect;
		}

		[Fact]
		public void DragOverMovesWithinADeviceCopiesOtherwiseAndRefusesWhatTheFolderForbids()
		{
			Make( "E13/Drive/a.txt" );
			Make( "E13/Drive/Sub/" );
			Make( "F13/Drive/" );
			var drag = new GetDataObjectEventArgs( new[] { Host.Resolve( "/E13/Drive/a.txt" ) } );
			Host.Folder( "/E13/Drive" ).GetDataObject( drag );
			// The same data object gives Move into a folder of the same device, Copy into another
			// device's Drive, and None on the device level /F13.
			Assert.Equal( DragDropEffects.Move, Enter( "/E13/Drive/Sub", drag.DataObject ) );
			Assert.Equal( DragDropEffects.Copy, Enter( "/F13/Drive", drag.DataObject ) );
			Assert.Equal( DragDropEffects.None, Enter( "/F13", drag.DataObject ) );

			var fromDisk = new NSEDataObject();
			fromDisk.SetData( DataFormats.FileDrop, new[] { Disk( "e13.txt", "E" ) } );
			Assert.Equal( DragDropEffects.Copy, Enter( "/F13/Drive", fromDisk ) );
			Assert.Equal( DragDropEffects.None, Enter( "/F13", fromDisk ) );

			// A folder that takes only folders, and a read-only device, which takes nothing.
			var folderDrag = new GetDataObjectEventArgs( new[] { Host.Resolve( "/E13/Drive/Sub" ) } );
			Host.Folder( "/E13/Drive" ).GetDataObject( folderDrag );
			var folderFromDisk = new NSEDataObject();
			folderFromDisk.SetData( DataFormats.FileDrop, new[] { Disk( "e13dir" ) } );
			Make( "F13/Albums/" );
			( (DriveFolder)Host.Folder( "/F13/Albums" ) ).permission = FilesystemPermission.Read | FilesystemPermission.WRITE_FOLDERS;
			Assert.Equal( DragDropEffects.Copy, Enter( "/F13/Albums", folderDrag.DataObject ) );
			Assert.Equal( DragDropEffects.None, Enter( "/F13/Albums", drag.DataObject ) );
			Assert.Equal( DragDropEffects.Copy, Enter( "/F13/Albums", folderFromDisk ) );
			Assert.Equal( DragDropEffects.None, Enter( "/F13/Albums", fromDisk ) );
			Assert.Equal( DragDropEffects.None, Enter( "/F13", folderDrag.DataObject ) );
			Assert.Equal( DragDropEffects.None, Enter( "/F13", folderFromDisk ) );
		}

		[Fact]
		public void DroppingFromDiskCopiesFilesFoldersAndContentsAndReportsTheDrop()
		{
			Make( "P14/Drive/" );
			string printed = Run( $"drop \"{Disk( "in14/f.txt", "F" )}\" \"{Path.GetDirectoryName( Disk( "in14/dir/d.txt", "D" ) )}\" to /P14/Drive" );
			Assert.Contains( "effect: Copy", printed );
			Assert.Contains( "[shell] add: \"f.txt\"", printed );
			Assert.Equal( "F", File.ReadAllText( Path.Combine( Mount, "P14/Drive/f.txt" ) ) );
			Assert.Equal( "D", File.ReadAllText( Path.Combine( Mount, "P14/Drive/dir/d.txt" ) ) );
			Assert.Single( Log( "to device (P14): started" ) );
			Assert.NotEmpty( Log( "to device (P14): 2 items, 100%" ) );
			Assert.Single( Log( "to device (P14): ended" ) );

			Run( $"dropcontent \"{Disk( "c14.txt", "C" )}\" note.txt to /P14/Drive" );
			Assert.Equal( "C", File.ReadAllText( Path.Combine( Mount, "P14/Drive/note.txt" ) ) );
			// A content name containing ".." must not write outside the target folder.
			Run( $"dropcontent \"{Disk( "c14.txt", "C" )}\" ../escape.txt to /P14/Drive" );
			Assert.False( File.Exists( Path.Combine( Mount, "P14/escape.txt" ) ) );

			// Contents that can't be written, under the name of a folder, still have their stream closed.
			var content = new MemoryStream( new byte[] { 1 } );
			var data = new NSEDataObject();
			data.SetFileContents( new[] { new FileDescriptor { FileName = "dir", FileSize = 1 } }, new Stream[] { content } );
			Record.Exception( () => Host.Folder( "/P14/Drive" ).DragDrop( new NSEDragEventArgs { Data = data, Effect = DragDropEffects.Copy } ) );
			Assert.False( content.CanRead );
		}

		[Fact]
		public void DroppingWithinADeviceMovesOnTheServiceAndARefusalRollsBack()
		{
			Make( "W15/Drive/a.txt", "A" );
			Make( "W15/Drive/b.txt", "B" );
			// Sub already holds a b.txt, so the second drag is refused. Other/b.txt serves as the
			// destination of the direct service move below.
			Make( "W15/Drive/Sub/b.txt", "old" );
			Make( "W15/Drive/Other/b.txt", "other" );
			Assert.Contains( "effect: Move", Run( "drag /W15/Drive a.txt to /W15/Drive/Sub" ) );
			Assert.True( Eventually( () => File.Exists( Path.Combine( Mount, "W15/Drive/Sub/a.txt" ) ) ) );
			Assert.False( File.Exists( Path.Combine( Mount, "W15/Drive/a.txt" ) ) );

			int mark = Mark;
			Run( "drag /W15/Drive b.txt to /W15/Drive/Sub" );
			Assert.True( Eventually( () => Printed( mark ).Contains( "[dialog] Could Not Move: \"b.txt\" could not be moved: An item named \"b.txt\" already exists" ) ) );
			// The refused move is first shown and then undone: the shell removes b.txt from Sub,
			// and both files keep their contents.
			Assert.Contains( "[shell] remove: \"b.txt\"", Printed( mark ) );
			Assert.Equal( "old", File.ReadAllText( Path.Combine( Mount, "W15/Drive/Sub/b.txt" ) ) );
			Assert.Equal( "B", File.ReadAllText( Path.Combine( Mount, "W15/Drive/b.txt" ) ) );

			// A refusal for a destination that nothing caches still alerts.
			mark = Mark;
			DriveBrowser.Instance.MoveItem( Ns( "W15", "Drive", "b.txt" ), Ns( "W15", "Drive", "Other", "b.txt" ), false );
			Assert.True( Eventually( () => Printed( mark ).Contains( "[dialog] Could Not Move: \"b.txt\"" ) ) );
		}

		[Fact]
		public void DroppingAcrossDevicesCopiesThroughTheMirrorsWithProgress()
		{
			Make( "X16/Drive/a.txt", "A" );
			Make( "X16/Drive/Sub/in.txt", "I" );
			Make( "Y16/Drive/" );
			Assert.Contains( "effect: Copy", Run( "drag /X16/Drive a.txt Sub to /Y16/Drive" ) );
			Assert.Equal( "A", File.ReadAllText( Path.Combine( Mount, "Y16/Drive/a.txt" ) ) );
			Assert.Equal( "I", File.ReadAllText( Path.Combine( Mount, "Y16/Drive/Sub/in.txt" ) ) );
			Assert.True( File.Exists( Path.Combine( Mount, "X16/Drive/a.txt" ) ) );
			Assert.NotEmpty( Log( "to device (Y16): 2 items, 100%" ) );
			Assert.Single( Log( "to device (Y16): ended" ) );
		}

		[Fact]
		public void UnmountingTheTargetDeviceCancelsTheCopy()
		{
			// 4 << 20 is 4194304 characters, so the copy reports progress more than once before it
			// finishes.
			Make( "X16c/Drive/big.bin", new string( 'b', 4 << 20 ) );
			Make( "X16c/Drive/next.txt" );
			Make( "Y16c/Drive/" );
			Thread.Sleep( 1000 );
			int updates = 0, afterCancel = 0;
			bool cancelled = false;
			// The handler sees every logged line. It notes DROPCANCELLED, counts Y16c progress
			// lines, and deletes the target device's mirror on the second. Sleeping 30 ms per
			// progress line slows the copy so that the deletion lands mid-copy. afterCancel counts
			// the progress lines that come after the cancellation.
			Action<string> slow = line =>
			{
				cancelled |= line.Contains( "DROPCANCELLED" );
				if ( !line.Contains( "to device (Y16c):" ) || !line.Contains( "%" ) )
					return;
				afterCancel += cancelled ? 1 : 0;
				if ( ++updates == 2 )
					Task.Run( () => Directory.Delete( Path.Combine( Mount, "Y16c" ), true ) );
				Thread.Sleep( 30 );
			};
			Logged += slow;
			try
			{
				Run( "drag /X16c/Drive big.bin next.txt to /Y16c/Drive" );
			}
			finally
			{
				// The handler is removed even when Run throws, so later logging is not slowed or
				// counted.
				Logged -= slow;
			}
			Assert.True( cancelled );
			Assert.InRange( afterCancel, 0, 2 );
			// A cancelled copy logs no "ended" line.
			Assert.Empty( Log( "to device (Y16c): ended" ) );
		}
	}
}
