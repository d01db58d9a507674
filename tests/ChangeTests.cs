/*
 * Exercises creating, renaming, deleting and copying items through Host command lines. Each test
 * checks the shell notifications and dialogs the command prints, the cache entries, and the mirror
 * files under Mount. Checks on disk go through Eventually because the device changes arrive after
 * the command returns. Each test works under its own top-level name, such as N8 or D10.
 */
using System.IO;
using System.Linq;
using Tinker.Kit;
using Xunit;
using static Tinker.AirMount.Tests.World;

namespace Tinker.AirMount.Tests
{
	/// <summary>Jobs 8, 9, 10 and 11: new folder, rename, delete, copy.</summary>
	public class ChangeTests
	{
		[Fact]
		public void ANewFolderIsCreatedShownAndPutInRenameUnderTheFirstFreeName()
		{
			Make( "N8/Drive/" );
			string printed = Run( "run /N8/Drive \"New Folder\"" );
			Assert.Contains( "[shell] add: \"New Folder\"", printed );
			Assert.Contains( "[shell] label edit: \"New Folder\"", printed );
			Assert.True( Eventually( () => Directory.Exists( Path.Combine( Mount, "N8/Drive/New Folder" ) ) ) );

			// The folder is created directly in the file system folder, so the next "New Folder"
			// command finds that name taken and takes "New Folder 1".
			Directory.CreateDirectory( Constants.FILE_SYSTEM_FOLDER_PATH + Ns( "N8", "Drive" ) + "\\New Folder" );
			Assert.Contains( "[shell] add: \"New Folder 1\"", Run( "run /N8/Drive \"New Folder\"" ) );
			Assert.True( Eventually( () => Directory.Exists( Path.Combine( Mount, "N8/Drive/New Folder 1" ) ) ) );
		}

		[Fact]
		public void ARefusedNewFolderIsRemovedAndTheErrorDialogShown()
		{
			// New Folder exists before the command. The test expects the command to still try that
			// name, the refusal to be shown in a dialog, and the item announced to the shell to be
			// removed again, leaving the view empty.
			Make( "N8r/Drive/New Folder/" );
			int mark = Mark;
			Run( "run /N8r/Drive \"New Folder\"" );
			Assert.True( Eventually( () => Printed( mark ).Contains(
				"[dialog] Could Not Create Folder: The folder \"New Folder\" could not be created: An item named \"New Folder\" already exists" ) ) );
			Assert.Contains( "[shell] remove: \"New Folder\"", Printed( mark ) );
			Assert.Empty( Host.Folder( "/N8r/Drive" ).View );

			// The service's answers for paths that nothing caches: a success is taken, a refusal still alerts.
			Make( "N8r/Drive/Taken/" );
			var metadata = new FileMetadata { ResourcePath = "/Drive/Folder/" };
			// The count of handler failures is taken before the direct service calls. The check at
			// the end then proves that neither a success nor a refusal for these uncached paths
			// made an event handler fail.
			int failures = Log( "Event handler failed" ).Length;
			DriveBrowser.Instance.CreateItem( Ns( "N8r", "Drive", "Made" ), metadata );
			DriveBrowser.Instance.CreateItem( Ns( "N8r", "Drive", "Taken" ), metadata );
			Assert.True( Eventually( () => Printed( mark ).Contains(
				"[dialog] Could Not Create Folder: The folder \"Taken\" could not be created: An item named \"Taken\" already exists" ) ) );
			Assert.True( Directory.Exists( Path.Combine( Mount, "N8r/Drive/Made" ) ) );
			Assert.Equal( failures, Log( "Event handler failed" ).Length );
		}

		[Fact]
		public void RenamingAFileOrAFolderRenamesItOnTheDevice()
		{
			Make( "RN9/Drive/old.txt" );
			Make( "RN9/Drive/Old/" );
			Assert.Contains( "renamed: True", Run( "rename /RN9/Drive old.txt new.txt" ) );
			Assert.Contains( "renamed: True", Run( "rename /RN9/Drive Old New" ) );
			Assert.True( Eventually( () => File.Exists( Path.Combine( Mount, "RN9/Drive/new.txt" ) ) && Directory.Exists( Path.Combine( Mount, "RN9/Drive/New" ) ) ) );
			Assert.False( File.Exists( Path.Combine( Mount, "RN9/Drive/old.txt" ) ) );
			Assert.Equal( "new.txt", Host.Resolve( "/RN9/Drive/new.txt" ).GetDisplayName() );
		}

		[Fact]
		public void ARefusedRenameRollsBackAndAlerts()
		{
			Make( "RN9r/Drive/a.txt" );
			Make( "RN9r/Drive/b.txt" );
			var folder = Host.Folder( "/RN9r/Drive" );
			// Enumerating fills the folder's view before the rename, so the rolled-back view can
			// be compared afterwards.
			folder.EnumerateChildren();
			int mark = Mark;
			Run( "rename /RN9r/Drive a.txt b.txt" );
			Assert.True( Eventually( () => Printed( mark ).Contains( "[dialog] Could Not Rename: \"a.txt\" could not be renamed: An item named \"b.txt\" already exists" ) ) );
			Assert.Equal( new[] { "a.txt", "b.txt" }, folder.View.Select( i => i.GetDisplayName() ).OrderBy( n => n ) );
			// After the rollback the cache still holds a file at the old name.
			Assert.IsType<DriveFile>( DriveCache.Instance.ItemAtPath( Ns( "RN9r", "Drive", "a.txt" ) ) );
			Assert.True( File.Exists( Path.Combine( Mount, "RN9r/Drive/a.txt" ) ) );
		}

		[Fact]
		public void DeletingRemovesTheItemsOrTheFolderFromItsBackground()
		{
			Make( "D10/Drive/a.txt" );
			Make( "D10/Drive/Sub/in.txt" );
			Assert.Contains( "[shell] remove: \"a.txt\"", Run( "delete /D10/Drive a.txt" ) );
			Assert.Null( DriveCache.Instance.ItemAtPath( Ns( "D10", "Drive", "a.txt" ) ) );
			Assert.True( Eventually( () => !File.Exists( Path.Combine( Mount, "D10/Drive/a.txt" ) ) ) );
			// With no names, delete runs from the background of Sub and removes Sub itself.
			Run( "delete /D10/Drive/Sub" );
			Assert.Null( DriveCache.Instance.ItemAtPath( Ns( "D10", "Drive", "Sub" ) ) );
			Assert.True( Eventually( () => !Directory.Exists( Path.Combine( Mount, "D10/Drive/Sub" ) ) ) );
		}

		[Fact]
		public void CopyPutsTheMirrorPathsOnTheClipboard()
		{
			Make( "C11/Drive/a.txt" );
			Make( "C11/Drive/Sub/" );
			// Both items are expected on one clipboard line, in the order named, as their mirror
			// paths under Mount.
			Assert.Equal( $"clipboard: {Path.Combine( Mount, "C11/Drive/a.txt" )}, {Path.Combine( Mount, "C11/Drive/Sub" )}\n", Run( "copy /C11/Drive a.txt Sub" ) );
		}
	}
}
