// Stand-in for Windows Explorer, the program that loads the extension: the start. It registers the
// extension as regasm would, creates the registered root folder as Explorer does, and carries out
// one user action per command line on the real classes, printing what a user would see change.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using LogicNP.EZNamespaceExtensions;

namespace Explorer
{
	public class Host
	{
		private const string Usage =
@"commands (paths from the root, '/' or '\' between names; quote names with spaces):
  list FOLDER [COLUMN]               the folder's items with their columns, sorted by a column
  info PATH                          display names, info tip, file descriptor of an item
  icon PATH                          the item's icon
  thumbnail PATH SIZE PNG            the item's thumbnail at SIZE pixels, saved as PNG
  ids FOLDER                         each item's id written and read back
  menu FOLDER [NAME...]              the context menu of the background or of the items
  run FOLDER ENTRY [NAME...]         run a context menu entry (Rename takes the new name last)
  open FOLDER NAME                   double-click an item
  copy FOLDER [NAME...]              copy to the clipboard
  delete FOLDER [NAME...]            delete the items, or the folder itself from its background
  rename FOLDER NAME NEWNAME         rename an item
  opendialog FOLDER NAME             OK in an Open dialog showing FOLDER, NAME typed
  drag FOLDER NAME... to FOLDER      drag items onto a folder in the namespace
  dragout FOLDER NAME... to DIR [move]   drag items onto a folder on disk
  drop PATH... to FOLDER             drop files and folders from disk
  dropcontent FILE NAME to FOLDER    drop one file's contents under the name NAME
  unregister                         unregister the extension
  wait SECONDS                       let the service's events arrive";

		private readonly TextWriter output;
		private readonly object outputLock = new object();
		private readonly HashSet<Form> dialogs = new HashSet<Form>();
		private ShellColumn[] columns;

		public NSEFolder Root { get; private set; }

		public Host( TextWriter output )
		{
			this.output = output;
		}

		public void Print( string line )
		{
			lock ( outputLock )
				output.WriteLine( line );
		}

		/// <summary>Registers the extension as regasm does, then loads its root folder.</summary>
		public void Start( string assemblyName )
		{
			NSEItem.HostRequest += ( request, item ) => Print( $"[shell] {request}: " + ( request == "refresh" ? Describe( item ) : $"\"{item.GetDisplayName()}\"" ) );
			Assembly assembly = Assembly.Load( assemblyName );
			// Unlike regasm, this writes no registry keys. It only invokes the assembly's methods
			// marked ComRegisterFunction, each given the type that declares it.
			foreach ( Type type in assembly.GetTypes() )
				foreach ( MethodInfo method in type.GetMethods( BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic ) )
					if ( method.GetCustomAttribute<ComRegisterFunctionAttribute>() != null )
						method.Invoke( null, new object[] { type } );

			// Explorer creates the root through COM from the registered class. Here the recorded
			// type is created directly through its parameterless constructor.
			Root = (NSEFolder)Activator.CreateInstance( NSEFolder.RegisteredType );
			columns = Root.GetColumns();
			for ( int i = 0; i < columns.Length; i++ )
				columns[i].Index = i;
			foreach ( NSETargetInfo info in Root.GetNSETargetInfoEx() )
				Print( $"{info.Target} \"{info.Name}\": icon {info.IconFile},{info.IconIndex}; tip \"{info.InfoTip}\"; {info.Attributes}" +
					( info.FileSystemFolder == null ? string.Empty : "; folder " + info.FileSystemFolder ) );
			Print( $"content: {Root.GetDisplayNameEx( DisplayNameFlags.ForParsing )}" );
		}

		/// <summary>Resolves a typed path from the root, one name at a time.</summary>
		public NSEItem Resolve( string path )
		{
			NSEItem item = Root;
			foreach ( string name in path.Split( new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries ) )
			{
				NSEFolder folder = item as NSEFolder ?? throw new ArgumentException( $"\"{item.GetDisplayName()}\" is not a folder" );
				item = Child( folder, name );
			}
			return item;
		}

		public NSEFolder Folder( string path )
		{
			return Resolve( path ) as NSEFolder ?? throw new ArgumentException( $"{path} is not a folder" );
		}

		private static NSEItem Child( NSEFolder folder, string name )
		{
			return folder.GetChildFromDisplayName( new GetChildFromDisplayNameEventArgs { DisplayName = name } )
				?? throw new ArgumentException( $"\"{name}\" not found" );
		}

		private NSEItem[] Children( NSEFolder folder, IEnumerable<string> names )
		{
			return names.Select( name => Child( folder, name ) ).ToArray();
		}

		/// <summary>A folder's name (the root has none) and the items of its view.</summary>
		private static string Describe( NSEItem item )
		{
			string name = item.GetDisplayName().Length == 0 ? "(root)" : $"\"{item.GetDisplayName()}\"";
			return name + ": " + string.Join( ", ", ( (NSEFolder)item ).View.Select( i => i.GetDisplayName() ) );
		}

		private string Column( NSEItem item, ShellColumn column )
		{
			var value = new VARIANT { vt = VarType.VT_BSTR };
			return item.GetColumnValueEx( ref value, column ) ? Convert.ToString( value.Value ) : string.Empty;
		}

		/// <summary>Runs one command line; false when it failed.</summary>
		public bool Run( string line )
		{
			List<string> words = Regex.Matches( line, "\"([^\"]*)\"|(\\S+)" ).Cast<Match>()
				.Select( m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value ).ToList();
			if ( words.Count == 0 || words[0].StartsWith( "#" ) )
				return true;
			Print( "> " + line );
			try
			{
				Execute( words[0], words.Skip( 1 ).ToList() );
				return true;
			}
			catch ( Exception e )
			{
				Print( "error: " + ( e is TargetInvocationException ? e.InnerException : e ).Message );
				return false;
			}
		}

		private void Execute( string command, List<string> args )
		{
			int to = args.IndexOf( "to" );
			switch ( command )
			{
				case "list": List( Folder( args[0] ), args.Count > 1 ? args[1] : "Name" ); break;
				case "info": Info( Resolve( args[0] ) ); break;
				case "icon": Icon( Resolve( args[0] ) ); break;
				case "thumbnail": Thumbnail( Resolve( args[0] ), int.Parse( args[1] ), args[2] ); break;
				case "ids": Ids( Folder( args[0] ) ); break;
				case "menu": Menu( Folder( args[0] ), args.Skip( 1 ) ); break;
				case "run": RunEntry( Folder( args[0] ), args[1], args.Skip( 2 ).ToList() ); break;
				case "open": Verb( Folder( args[0] ), "open", args.Skip( 1 ), null ); break;
				case "copy": Verb( Folder( args[0] ), "copy", args.Skip( 1 ), null ); break;
				case "delete": Verb( Folder( args[0] ), "delete", args.Skip( 1 ), null ); break;
				case "rename": Verb( Folder( args[0] ), "rename", new[] { args[1] }, args[2] ); break;
				case "opendialog": OpenDialog( Folder( args[0] ), args[1] ); break;
				case "drag": Drag( Folder( args[0] ), args.GetRange( 1, to - 1 ), Folder( args[to + 1] ) ); break;
				case "dragout": DragOut( Folder( args[0] ), args.GetRange( 1, to - 1 ), args[to + 1], args.Count > to + 2 && args[to + 2] == "move" ); break;
				case "drop": Drop( args.Take( to ).Select( Path.GetFullPath ).ToArray(), null, Folder( args[to + 1] ) ); break;
				case "dropcontent": Drop( null, new[] { args[0], args[1] }, Folder( args[to + 1] ) ); break;
				case "unregister": Unregister(); break;
				case "wait": Thread.Sleep( (int)( double.Parse( args[0] ) * 1000 ) ); break;
				default: throw new ArgumentException( Usage );
			}
		}

		private void List( NSEFolder folder, string sortColumn )
		{
			ShellColumn sort = columns.FirstOrDefault( c => c.Name.Equals( sortColumn, StringComparison.OrdinalIgnoreCase ) )
				?? throw new ArgumentException( "no column " + sortColumn );
			List<NSEItem> items = folder.EnumerateChildren();
			items.Sort( ( a, b ) => a.CompareTo( b, sort ) );
			Print( string.Join( " | ", columns.Select( c => c.Name ) ) + " | attributes" );
			NSEItemAttributes all = Enum.GetValues( typeof( NSEItemAttributes ) ).Cast<NSEItemAttributes>().Aggregate( ( a, b ) => a | b );
			foreach ( NSEItem item in items )
				Print( string.Join( " | ", columns.Select( c => Column( item, c ) ) ) + " | " + item.GetAttributes( all ) );
			Print( $"{items.Count} items" );
		}

		private void Info( NSEItem item )
		{
			Print( "name: " + item.GetDisplayNameEx( DisplayNameFlags.InFolder ) );
			Print( "address bar: " + item.GetDisplayNameEx( DisplayNameFlags.ForAddressBar ) );
			Print( "parsing: " + item.GetDisplayNameEx( DisplayNameFlags.ForParsing ) );
			Print( "info tip: " + item.GetInfoTip() );
			FileDescriptor fd = item.GetFileDescriptor();
			Print( $"file descriptor: {fd.FileName}, {fd.FileSize} bytes, {fd.Attributes}, written {fd.LastWriteTime}" );
		}

		private void Icon( NSEItem item )
		{
			var e = new GetIconFileAndIndexEventArgs();
			item.GetIconFileAndIndex( e );
			Print( $"icon: {e.IconExtractMode}, file {e.IconFile}, index {e.IconIndex}" );
			var icons = new GetIconsEventArgs();
			item.GetIcons( icons );
			Print( "icons: " + ( icons.HLargeIcon != IntPtr.Zero ? "loaded" : "none" ) );
		}

		private void Thumbnail( NSEItem item, int size, string png )
		{
			var e = new GetThumbnailEventArgs { Width = size, Height = size };
			item.GetThumbnail( e );
			if ( e.Thumbnail == null )
			{
				Print( "thumbnail: none yet" );
				return;
			}
			e.Thumbnail.Save( png, ImageFormat.Png );
			Print( $"thumbnail: {e.Thumbnail.Width}x{e.Thumbnail.Height} saved to {png}" );
		}

		private void Ids( NSEFolder folder )
		{
			foreach ( NSEItem item in folder.EnumerateChildren() )
			{
				var stream = new MemoryStream();
				item.Serialize( new BinaryWriter( stream ) );
				NSEItem back = folder.DeserializeChild( new BinaryReader( new MemoryStream( stream.ToArray() ) ) );
				Print( $"\"{item.GetDisplayName()}\": {stream.Length} bytes, read back as \"{back?.GetDisplayName()}\" ({back?.GetType().Name})" );
			}
		}

		private NSEMenu GetMenu( NSEFolder folder, NSEItem[] items )
		{
			var e = new GetMenuitemsEventArgs { Children = items };
			folder.GetMenuItems( e );
			return e.Menu;
		}

		private void Menu( NSEFolder folder, IEnumerable<string> names )
		{
			foreach ( NSEMenuItem entry in GetMenu( folder, Children( folder, names ) ).Items )
				Print( entry.Separator ? "----" : $"{entry.Text} ({entry.Verb})" );
		}

		private void RunEntry( NSEFolder folder, string text, List<string> names )
		{
			string newName = null;
			if ( text.Equals( "Rename", StringComparison.OrdinalIgnoreCase ) )
			{
				newName = names.Last();
				names.RemoveAt( names.Count - 1 );
			}
			NSEMenuItem entry = GetMenu( folder, Children( folder, names ) ).Items.FirstOrDefault( i => !i.Separator && i.Text.Equals( text, StringComparison.OrdinalIgnoreCase ) )
				?? throw new ArgumentException( $"\"{text}\" is not on the menu" );
			Verb( folder, entry.Verb, names, newName, entry );
		}

		/// <summary>The shell's own verbs go to their handlers, any other to OnExecuteMenuItem.</summary>
		private void Verb( NSEFolder folder, string verb, IEnumerable<string> names, string newName, NSEMenuItem entry = null )
		{
			var e = new ExecuteMenuitemsEventArgs { Children = Children( folder, names ), MenuItem = entry };
			switch ( verb )
			{
				case "open":
					Print( "opened: " + folder.OnOpen( e ) );
					break;
				case "copy":
					folder.OnCopy( e );
					StringCollection files = Clipboard.GetFileDropList();
					Print( "clipboard: " + string.Join( ", ", files.Cast<string>() ) );
					break;
				case "delete":
					folder.OnDelete( e );
					break;
				case "rename":
					Print( "renamed: " + e.Children[0].OnChangeName( new ChangeNameEventArgs { NewName = newName } ) );
					break;
				default:
					folder.OnExecuteMenuItem( e );
					break;
			}
		}

		private void OpenDialog( NSEFolder folder, string name )
		{
			// No dialog is shown. The folder is told it is hosted in an Open dialog only for the
			// length of the OK-button call, then set back to None.
			folder.HostType = CommonDialogType.Open;
			folder.OnCommonDialogOKButtonClicked( new CommonDialogOKButtonClickedEventArgs { TextBoxFileName = name } );
			folder.HostType = CommonDialogType.None;
			Print( "dialog closed with " + name );
		}

		/// <summary>DragEnter says the effect; a drop with it follows unless it is None.</summary>
		private NSEDragEventArgs DropOn( NSEFolder target, NSEDataObject data )
		{
			var e = new NSEDragEventArgs { Data = data };
			// Explorer sends DragOver events while the mouse moves and drops only when the user
			// releases. Here DragEnter is the only hover event, and the drop follows at once with
			// the effect it set.
			target.DragEnter( e );
			Print( "effect: " + e.Effect );
			if ( e.Effect != DragDropEffects.None )
				target.DragDrop( e );
			return e;
		}

		private NSEDataObject DragFrom( NSEFolder folder, List<string> names )
		{
			var e = new GetDataObjectEventArgs( Children( folder, names ) );
			folder.GetDataObject( e );
			return e.DataObject;
		}

		private void Drag( NSEFolder source, List<string> names, NSEFolder target )
		{
			DropOn( target, DragFrom( source, names ) );
		}

		/// <summary>The disk folder takes the FileDrop files; a move takes them away from the source.</summary>
		private void DragOut( NSEFolder source, List<string> names, string directory, bool move )
		{
			NSEDataObject data = DragFrom( source, names );
			foreach ( string file in (string[])data.GetData( DataFormats.FileDrop ) )
			{
				string target = Path.Combine( directory, Path.GetFileName( file ) );
				if ( move && Directory.Exists( file ) )
					Directory.Move( file, target );
				else if ( move )
					File.Move( file, target );
				else
					CopyTree( file, target );
				Print( ( move ? "moved " : "copied " ) + file + " to " + target );
			}
			data.PerformedDropEffect = move ? DragDropEffects.Move : DragDropEffects.Copy;
			source.OnExternalDrop( new NSEDragEventArgs { Data = data, Effect = data.PerformedDropEffect } );
		}

		private static void CopyTree( string source, string target )
		{
			if ( File.Exists( source ) )
			{
				File.Copy( source, target, true );
				return;
			}
			Directory.CreateDirectory( target );
			foreach ( string entry in Directory.GetFileSystemEntries( source ) )
				CopyTree( entry, Path.Combine( target, Path.GetFileName( entry ) ) );
		}

		/// <summary>Files and folders from disk as a FileDrop, or one file's contents under a name.</summary>
		private void Drop( string[] paths, string[] content, NSEFolder target )
		{
			var data = new NSEDataObject();
			if ( paths != null )
				data.SetData( DataFormats.FileDrop, paths );
			else
				data.SetFileContents( new[] { new FileDescriptor { FileName = content[1], FileSize = new FileInfo( content[0] ).Length } },
					new Stream[] { File.OpenRead( content[0] ) } );
			DropOn( target, data );
		}

		private void Unregister()
		{
			foreach ( MethodInfo method in NSEFolder.RegisteredType.GetMethods( BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic ) )
				if ( method.GetCustomAttribute<ComUnregisterFunctionAttribute>() != null )
					method.Invoke( null, new object[] { NSEFolder.RegisteredType } );
			Print( "registered: " + ( NSEFolder.RegisteredType?.FullName ?? "nothing" ) );
		}

		/// <summary>
		/// The user's side of the extension's message boxes: each one is printed and closed with OK.
		/// </summary>
		public void WatchDialogs()
		{
			// In Explorer a message box waits for the user. Here each form opened after the
			// previous poll, about every 200 ms, is printed once and closed.
			new Thread( () =>
			{
				while ( true )
				{
					Thread.Sleep( 200 );
					foreach ( Form form in Application.OpenForms.Cast<Form>().ToList() )
					{
						if ( !dialogs.Add( form ) )
							continue;
						Print( $"[dialog] {form.Text}: {DialogText( form )}" );
						form.BeginInvoke( (Action)( () => form.Close() ) );
					}
				}
			} ) { IsBackground = true }.Start();
		}

		private static string DialogText( Form form )
		{
			FieldInfo text = form.GetType().GetFields( BindingFlags.Instance | BindingFlags.NonPublic )
				.FirstOrDefault( f => f.FieldType == typeof( string ) && f.Name.Contains( "text" ) );
			return text?.GetValue( form ) as string;
		}
	}

	public static class Program
	{
		[STAThread]
		public static int Main( string[] args )
		{
			var host = new Host( Console.Out );
			host.Start( "Tinker.AirMount" );
			host.WatchDialogs();
			IEnumerable<string> lines = args.Length > 0 ? args : ReadLines( Console.In );
			bool ok = true;
			foreach ( string line in lines )
				ok &= host.Run( line );
			return ok ? 0 : 1;
		}

		private static IEnumerable<string> ReadLines( TextReader reader )
		{
			string line;
			while ( ( line = reader.ReadLine() ) != null )
				yield return line;
		}
	}
}
