/*
 * Exercises the extension's service side through the shared World harness. Each test builds
 * content under the mount folder with Make, drives the host with Run, and waits with Eventually
 * for printed shell output or recorded log lines. The host, mount folder and log are shared and
 * tests run one at a time, so each test uses its own device name (T5, U17, S18 and so on) and
 * counts only output after a Mark. Tests that move the mount or change Constants.MOUNT_PATH put it
 * back in a finally block so later tests still find it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using LogicNP.EZNamespaceExtensions;
using NLog;
using Xunit;
using static Tinker.AirMount.Tests.World;

namespace Tinker.AirMount.Tests
{
	/// <summary>Jobs 5, 6 and 17 to 20: thumbnails, opening, the service's events and connection, dialogs, the log.</summary>
	public class ServiceTests
	{
		[Fact]
		public void AThumbnailFinishedLaterRefreshesItsFolderAndIsScaledToTheSizeAsked()
		{
			string picture = Make( "T5/Drive/pic.png" );
			// A solid red 64x48 picture, so any pixel of the scaled thumbnail should come back
			// red.
			using ( var bitmap = new Bitmap( 64, 48 ) )
			{
				using ( Graphics g = Graphics.FromImage( bitmap ) )
					g.Clear( Color.Red );
				bitmap.Save( picture, ImageFormat.Png );
			}
			Make( "T5/Drive/doc.txt" );
			// The pause lets output caused by making the files arrive before the mark is taken.
			Thread.Sleep( 1000 );
			string png = Path.Combine( Base, "thumbnail.png" );
			int mark = Mark;
			// The first request has no thumbnail ready; once it is built, the folder is refreshed
			// with both children and the same request then prints a 40x40 image.
			Assert.Contains( "thumbnail: none yet", Run( $"thumbnail /T5/Drive/pic.png 40 \"{png}\"" ) );
			Assert.True( Eventually( () => Printed( mark ).Contains( "[shell] refresh: \"Drive\": doc.txt, pic.png" ) ) );
			Assert.Contains( "thumbnail: 40x40", Run( $"thumbnail /T5/Drive/pic.png 40 \"{png}\"" ) );
			using ( var thumbnail = new Bitmap( png ) )
				Assert.Equal( Color.Red.ToArgb(), thumbnail.GetPixel( 20, 20 ).ToArgb() );
			// Asking twice for the text file's icon must print the same both times.
			Assert.Equal( Run( "icon /T5/Drive/doc.txt" ), Run( "icon /T5/Drive/doc.txt" ) );
			Assert.Contains( "icon: SystemImageListIndex", Run( "icon /T5/Drive/pic.png" ) );
		}

		[Fact]
		public void RefreshesAreBatchedUntilQuietOrTheEighthRequest()
		{
			int calls = 0;
			// With these settings three quick requests give no call within 100 ms, then exactly
			// one call once the requests stop.
			var refresher = new Refresher( "folder", 300, 7, _ => Interlocked.Increment( ref calls ) );
			for ( int i = 0; i < 3; i++ )
				refresher.QueueRefresh();
			Thread.Sleep( 100 );
			Assert.Equal( 0, calls );
			Assert.True( Eventually( () => calls == 1 ) );

			// Eight requests in a row must flush within 150 ms, sooner than the quiet wait, and
			// leave nothing pending, so the count stays 2 after another half second.
			for ( int i = 0; i < 8; i++ )
				refresher.QueueRefresh();
			Assert.True( Eventually( () => calls == 2, 150 ) );
			Thread.Sleep( 500 );
			Assert.Equal( 2, calls );
		}

		[Fact]
		public void OpeningTellsTheServiceAndTheFileStreamsFromItsMirror()
		{
			Make( "O6/Drive/a.txt", "A" );
			Host.Run( "open /O6/Drive a.txt" );
			// Exactly one log line per open, whether the item was opened directly or its name was
			// typed into the dialog.
			Assert.Single( Log( $"Set open paths: [{Ns( "O6", "Drive", "a.txt" )}]" ) );
			Run( "opendialog /O6/Drive typed.txt" );
			Assert.Single( Log( $"Set open paths: [{Ns( "O6", "Drive", "typed.txt" )}]" ) );

			var drag = new GetDataObjectEventArgs( new[] { Host.Resolve( "/O6/Drive/a.txt" ) } );
			Host.Folder( "/O6/Drive" ).GetDataObject( drag );
			// The dragged file's content stream must return the text of the file under the mount.
			using ( var reader = new StreamReader( (Stream)drag.DataObject.GetFileContent( 0 ) ) )
				Assert.Equal( "A", reader.ReadToEnd() );
		}

		[Fact]
		public void AChangeOnADeviceRefreshesItsFolderAndAnUnmountedDeviceLeavesTheView()
		{
			Make( "U17/Drive/a.txt" );
			Make( "V17/Drive/" );
			// Both devices are listed first, so the changes below happen to folders the host has
			// already shown.
			Host.Folder( "/U17/Drive" ).EnumerateChildren();
			Host.Folder( "/V17" );
			Host.Root.EnumerateChildren();
			Thread.Sleep( 1000 );
			int mark = Mark;
			Make( "U17/Drive/new.txt" );
			Assert.True( Eventually( () => Printed( mark ).Contains( "[shell] refresh: \"Drive\": a.txt, new.txt" ) ) );

			// Deleting a device's folder under the mount must take it out of the root view and out
			// of the drive cache.
			Directory.Delete( Path.Combine( Mount, "V17" ), true );
			Assert.True( Eventually( () => !Host.Root.View.Any( i => i.GetDisplayName() == "V17" ) ) );
			Assert.Null( DriveCache.Instance.FolderAtPath( Ns( "V17" ) ) );
		}

		[Fact]
		public void WhenTheServiceStopsCallsFailUntilItIsBackAndTheNextCallReconnects()
		{
			Make( "S18/Drive/" );
			Assert.NotNull( DriveBrowser.Instance.GetItems( "\\" ) );
			// The log is shared, so only stop lines added after this count are looked for.
			int stops = Log( "Drive service stopped" ).Length;
			string away = Mount + ".away";
			Directory.Move( Mount, away );
			try
			{
				Assert.True( Eventually( () => Log( "Drive service stopped" ).Length > stops ) );
				Assert.Null( DriveBrowser.Instance.GetItems( "\\" ) );
			}
			finally
			{
				Directory.Move( away, Mount );
			}
			// With the mount back, the next call succeeds without any explicit reconnect.
			Assert.Contains( DriveBrowser.Instance.GetItems( "\\" ), m => m.ResourcePath == "/S18/" );
		}

		[Fact]
		public void PingingGivesUpAfterTheSixthFailure()
		{
			string mount = Constants.MOUNT_PATH;
			// The proxy is built while the mount path points at a folder that does not exist, so
			// every ping fails.
			Constants.MOUNT_PATH = Path.Combine( Base, "nowhere" );
			try
			{
				var proxy = new DriveProxy();
				Thread.Sleep( 14000 );
				// The proxy's own text prefixes its log lines, so only this proxy's failures are
				// counted.
				Assert.Equal( 6, Log( proxy + " Failed to Ping server" ).Length );
			}
			finally
			{
				Constants.MOUNT_PATH = mount;
			}
		}

		[Fact]
		public void ErrorDialogsShowTheResourceStringsAndCallBackWhenClosed()
		{
			var closed = new ManualResetEventSlim();
			object context = null;
			int mark = Mark;
			NotificationManager.Instance.ShowMoveError( Ns( "D19", "Drive", "a.txt" ), "no room", "ctx", ( yes, c ) => { context = c; closed.Set(); } );
			Assert.True( closed.Wait( 6000 ) );
			Assert.Equal( "ctx", context );
			Assert.Contains( "[dialog] Could Not Move: \"a.txt\" could not be moved: no room", Printed( mark ) );
		}

		[Fact]
		public void TheLogRollsOverAndNamesItsLoggersWithTheLibraryVersion()
		{
			string logs = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "AirMount", "logs" );
			Logger logger = LogManager.GetLogger( "Roll" + LibraryInfo.LibVersion );
			for ( int i = 0; i < 1200; i++ )
				logger.Info( new string( 'x', 1000 ) );
			LogManager.Flush();
			Assert.NotEmpty( Directory.GetFiles( logs, "AirMountDrive.*.log" ) );
			Assert.Contains( Directory.GetFiles( logs ), f => File.ReadAllText( f ).Contains( "[DriveFolder1.0.0] DLL version: 1.0.0" ) );
		}

		[Fact]
		public void DropProgressIsTheAverageOverTheExpectedItems()
		{
			var set = new DropSet( "id", "device" );
			var a = new DropSetItem { FilePath = "a", Total = 4 };
			var b = new DropSetItem { FilePath = "b", Total = 4 };
			set.AddItem( a );
			set.AddItem( b );
			a.Progress = 100;
			b.Progress = 50;
			// The average is taken over the expected total of 4 items, not the 2 added: (100 + 50)
			// / 4 = 37.5, which gives 37.
			Assert.Equal( 37, set.Progress );
		}
	}
}
