// Stand-in for LogicNP.EZNamespaceExtensions: the enums, columns, values and event arguments that
// the shell hands to a namespace extension. Flag values follow the shell's own constants.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace LogicNP.EZNamespaceExtensions
{
	[Flags]
	public enum NSEItemAttributes : uint
	{
		CanCopy = 0x1,
		Storage = 0x8,
		CanRename = 0x10,
		CanDelete = 0x20,
		DropTarget = 0x100,
		ReadOnly = 0x40000,
		Browsable = 0x8000000,
		FileSysAncestor = 0x10000000,
		Folder = 0x20000000,
		FileSystem = 0x40000000,
		HasSubFolder = 0x80000000
	}

	[Flags]
	public enum DisplayNameFlags
	{
		Normal = 0,
		InFolder = 0x1,
		ForAddressBar = 0x4000,
		ForParsing = 0x8000
	}

	[Flags]
	public enum ChildrenTypeConstants
	{
		NSECTF_FOLDERS = 0x20,
		NSECTF_NONFOLDERS = 0x40
	}

	public enum IconExtractMode { SystemImageListIndex, ExtractFromFile, External }

	public enum GetSystemIconIndexFlags { None }

	public enum CachingPolicy { DateTimeStamp }

	public enum NSETarget { NamespaceRootFolder, ShellFolderFromPath }

	public enum CommonDialogType { None, Open }

	public enum VarType : ushort { VT_EMPTY = 0, VT_DATE = 7, VT_BSTR = 8, VT_I8 = 20 }

	/// <summary>A column value as the shell asks for it: vt says the type it wants.</summary>
	public struct VARIANT
	{
		public VarType vt;
		public object Value;

		public void SetValue( string value ) { vt = VarType.VT_BSTR; Value = value; }
		public void SetValue( long value ) { vt = VarType.VT_I8; Value = value; }
		public void SetValue( DateTime value, bool isDate ) { vt = VarType.VT_DATE; Value = value; }
	}

	/// <summary>A details-view column; the host gives each its Index, its position in GetColumns.</summary>
	public class ShellColumn
	{
		public ShellColumn( string name ) { Name = name; }
		public string Name { get; }
		public int Index { get; set; }
		public Guid FormatIdentifier { get; set; }
		public int PropertyIdentifier { get; set; }
		public int Width { get; set; }
	}

	public class NSETargetInfo
	{
		public NSETargetInfo( string name, NSETarget target, NSEItemAttributes attributes )
		{
			Name = name;
			Target = target;
			Attributes = attributes;
		}
		public string Name { get; }
		public NSETarget Target { get; }
		public NSEItemAttributes Attributes { get; }
		public string IconFile { get; set; }
		public int IconIndex { get; set; }
		public string InfoTip { get; set; }
		public string FileSystemFolder { get; set; }
	}

	public class FileDescriptor
	{
		public string FileName { get; set; }
		public FileAttributes Attributes { get; set; }
		public DateTime CreationTime { get; set; }
		public DateTime LastAccessTime { get; set; }
		public DateTime LastWriteTime { get; set; }
		public long FileSize { get; set; }
	}

	public class NSEMenuItem
	{
		public string Text { get; set; }
		public string Verb { get; set; }
		public string HelpText { get; set; }
		public bool Separator { get; set; }
	}

	public class NSEMenu
	{
		public List<NSEMenuItem> Items { get; } = new List<NSEMenuItem>();

		public NSEMenuItem AddItem( string text ) { return AddItem( text, null, null ); }

		public NSEMenuItem AddItem( string text, string verb, string helpText )
		{
			var item = new NSEMenuItem { Text = text, Verb = verb, HelpText = helpText };
			Items.Add( item );
			return item;
		}
	}

	public class GetIconFileAndIndexEventArgs : EventArgs
	{
		public IconExtractMode IconExtractMode { get; set; }
		public string IconFile { get; set; }
		public int IconIndex { get; set; }
	}

	public class GetIconsEventArgs : EventArgs
	{
		public IntPtr HLargeIcon { get; set; }
		public IntPtr HSmallIcon { get; set; }
	}

	public class GetThumbnailEventArgs : EventArgs
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public Bitmap Thumbnail { get; set; }
	}

	public class ChangeNameEventArgs : EventArgs
	{
		public string NewName { get; set; }
	}

	public class GetChildFromDisplayNameEventArgs : EventArgs
	{
		public string DisplayName { get; set; }
		public bool AssumeChildExists { get; set; }
	}

	public class GetChildrenEventArgs : EventArgs
	{
		public ChildrenTypeConstants ChildrenType { get; set; }
	}

	public class GetDataObjectEventArgs : EventArgs
	{
		public GetDataObjectEventArgs( NSEItem[] children )
		{
			Children = children;
			DataObject = new NSEDataObject { Children = children };
		}
		public NSEItem[] Children { get; }
		public NSEDataObject DataObject { get; }
	}

	public class NSEDragEventArgs : EventArgs
	{
		public NSEDataObject Data { get; set; }
		public System.Windows.Forms.DragDropEffects Effect { get; set; }
	}

	public class ExecuteMenuitemsEventArgs : EventArgs
	{
		public NSEItem[] Children { get; set; } = new NSEItem[0];
		public NSEMenuItem MenuItem { get; set; }
	}

	public class GetMenuitemsEventArgs : EventArgs
	{
		public NSEItem[] Children { get; set; } = new NSEItem[0];
		public NSEMenu Menu { get; } = new NSEMenu();
	}

	public class CommonDialogOKButtonClickedEventArgs : EventArgs
	{
		public string TextBoxFileName { get; set; }
	}
}
