using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Explorer;
using NLog;
using NLog.Targets;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Tinker.AirMount.Tests
{
	/// <summary>
	/// The extension as the Explorer stand-in loads it, shared by all tests, over a content root of
	/// the tests' own; the service's and the extension's log lines are recorded.
	/// </summary>
	internal static class World
	{
		public static readonly string Base = Path.Combine( Path.GetTempPath(), "airmount-tests-" + Guid.NewGuid().ToString( "N" ) );
		public static readonly Host Host;
		public static event Action<string> Logged;
		private static readonly Recorder output = new Recorder();
		private static readonly List<string> log = new List<string>();

		static World()
		{
			Environment.SetEnvironmentVariable( "XDG_CONFIG_HOME", Path.Combine( Base, "config" ) );
			Constants.MOUNT_PATH = Path.Combine( Base, "mnt" );
			Constants.FILE_SYSTEM_FOLDER_PATH = Path.Combine( Base, "AirMount" );
			Directory.CreateDirectory( Constants.MOUNT_PATH );
			Host = new Host( output );
			Host.Start( "Tinker.AirMount" );
			Host.WatchDialogs();
			var config = LogManager.Configuration;
			config.AddRuleForAllLevels( new MethodCallTarget( "tests", ( e, args ) =>
			{
				string line = $"[{e.LoggerName}] {e.FormattedMessage}";
				lock ( log )
					log.Add( line );
				Logged?.Invoke( line );
			} ) );
			LogManager.Configuration = config;
		}

		public static string Mount => Constants.MOUNT_PATH;

		/// <summary>Makes a file (with its text) or, for a path ending in "/", a folder in the content.</summary>
		public static string Make( string path, string text = "text" )
		{
			string full = Path.Combine( Mount, path );
			Directory.CreateDirectory( path.EndsWith( "/" ) ? full : Path.GetDirectoryName( full ) );
			if ( !path.EndsWith( "/" ) )
				File.WriteAllText( full, text );
			return full;
		}

		/// <summary>
		/// Runs one command and gives what it printed while it ran, after its echo, less the refreshes
		/// that earlier changes batched, which come at any time (tests wait for those by Printed).
		/// </summary>
		public static string Run( string line )
		{
			int mark = output.Length;
			Assert.True( Host.Run( line ), output.Since( mark ) );
			string printed = Regex.Replace( output.Since( mark ), @"^\[shell\] refresh:.*\n", "", RegexOptions.Multiline );
			return printed.Substring( printed.IndexOf( '\n' ) + 1 );
		}

		/// <summary>A namespace path as the extension builds it, from the root "\\".</summary>
		public static string Ns( params string[] names ) => names.Aggregate( "\\", Path.Combine );

		public static int Mark => output.Length;

		public static string Printed( int mark ) => output.Since( mark );

		public static string[] Log( string fragment )
		{
			lock ( log )
				return log.Where( l => l.Contains( fragment ) ).ToArray();
		}

		public static bool Eventually( Func<bool> condition, int milliseconds = 6000 )
		{
			for ( int waited = 0; !condition(); waited += 50 )
			{
				if ( waited > milliseconds )
					return false;
				Thread.Sleep( 50 );
			}
			return true;
		}

		private class Recorder : TextWriter
		{
			private readonly StringBuilder text = new StringBuilder();
			public override Encoding Encoding => Encoding.UTF8;
			public int Length { get { lock ( text ) return text.Length; } }
			public string Since( int mark ) { lock ( text ) return text.ToString( mark, text.Length - mark ); }
			public override void Write( char value ) { lock ( text ) text.Append( value ); }
			public override void WriteLine( string value ) { lock ( text ) text.Append( value ).Append( '\n' ); }
		}
	}
}
