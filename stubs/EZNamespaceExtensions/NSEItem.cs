// Stand-in for LogicNP.EZNamespaceExtensions, the commercial framework that Windows Explorer loads a
// namespace extension through. It has only what Tinker.AirMount and the Explorer stand-in call:
// the items and folders keep the view a user would see, and every change the code asks of the
// shell is handed to the host through HostRequest.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace LogicNP.EZNamespaceExtensions
{
	public abstract class NSEItem
	{
		/// <summary>
		/// The host's side of the shell: called with "refresh", "update", "label edit", "add" or
		/// "remove" and the item concerned.
		/// </summary>
		public static event Action<string, NSEItem> HostRequest;

		internal NSEFolder parent;

		protected static void Tell( string request, NSEItem item )
		{
			HostRequest?.Invoke( request, item );
		}

		public virtual void GetIconFileAndIndex( GetIconFileAndIndexEventArgs e ) { }
		public virtual void GetIcons( GetIconsEventArgs e ) { }
		public virtual CachingPolicy GetThumbnailCachingPolicy() { return CachingPolicy.DateTimeStamp; }
		public virtual DateTime GetThumbnailDateTimeStamp() { return DateTime.MinValue; }
		public virtual void GetThumbnail( GetThumbnailEventArgs e ) { }
		public virtual int[] GetXPTaskPaneColumnIndices() { return new int[0]; }
		public virtual int[] GetTileViewColumnIndices() { return new int[0]; }
		public virtual int[] GetPreviewDetailsColumnIndices() { return new int[0]; }
		public virtual bool IsValid() { return true; }
		public virtual string GetInfoTip() { return null; }
		public virtual void Serialize( BinaryWriter writer ) { }
		public virtual NSEItemAttributes GetAttributes( NSEItemAttributes attributes ) { return 0; }
		public virtual bool GetColumnValueEx( ref VARIANT value, ShellColumn column ) { return false; }
		public virtual int CompareTo( NSEItem item, ShellColumn column ) { return 0; }
		public virtual string GetDisplayName() { return string.Empty; }
		public virtual string GetDisplayNameEx( DisplayNameFlags flags ) { return GetDisplayName(); }
		public virtual FileDescriptor GetFileDescriptor() { return null; }
		public virtual Stream GetStream() { return null; }
		public virtual bool OnChangeName( ChangeNameEventArgs e ) { return false; }

		/// <summary>Takes the item out of its folder's view.</summary>
		public void Delete()
		{
			parent?.RemoveFromView( this );
			Tell( "remove", this );
		}

		public void NotifyUpdated()
		{
			Tell( "update", this );
		}

		public void BeginLabelEdit()
		{
			Tell( "label edit", this );
		}
	}

	public abstract class NSEFolder : NSEItem
	{
		/// <summary>The type that RegisterExtension recorded: the one the host loads.</summary>
		public static Type RegisteredType { get; private set; }

		private readonly List<NSEItem> view = new List<NSEItem>();

		public static void RegisterExtension( Type type )
		{
			RegisteredType = type;
		}

		public static void UnregisterExtension( Type type )
		{
			if ( RegisteredType == type )
				RegisteredType = null;
		}

		public CommonDialogType HostType { get; set; }

		/// <summary>The items a user sees in this folder now.</summary>
		public List<NSEItem> View
		{
			get { lock ( view ) return new List<NSEItem>( view ); }
		}

		public virtual NSETargetInfo[] GetNSETargetInfoEx() { return new NSETargetInfo[0]; }
		public virtual ShellColumn[] GetColumns() { return new ShellColumn[0]; }
		public virtual NSEItem DeserializeChild( BinaryReader reader ) { return null; }
		public virtual NSEItem GetChildFromDisplayName( GetChildFromDisplayNameEventArgs e ) { return null; }
		public virtual IEnumerable GetChildren( GetChildrenEventArgs e ) { return new ArrayList(); }
		public virtual void GetDataObject( GetDataObjectEventArgs e ) { }
		public virtual void DragEnter( NSEDragEventArgs e ) { }
		public virtual void DragOver( NSEDragEventArgs e ) { }
		public virtual void DragDrop( NSEDragEventArgs e ) { }
		public virtual void OnExternalDrop( NSEDragEventArgs e ) { }
		public virtual bool OnOpen( ExecuteMenuitemsEventArgs e ) { return false; }
		public virtual void OnCopy( ExecuteMenuitemsEventArgs e ) { }
		public virtual bool OnDelete( ExecuteMenuitemsEventArgs e ) { return false; }
		public virtual void GetMenuItems( GetMenuitemsEventArgs e ) { }
		public virtual void OnExecuteMenuItem( ExecuteMenuitemsEventArgs e ) { }
		public virtual void OnCommonDialogOKButtonClicked( CommonDialogOKButtonClickedEventArgs e ) { }

		/// <summary>Lists the folder's folders and files through GetChildren and shows them.</summary>
		public List<NSEItem> EnumerateChildren()
		{
			var items = new List<NSEItem>();
			foreach ( NSEItem item in GetChildren( new GetChildrenEventArgs { ChildrenType = ChildrenTypeConstants.NSECTF_FOLDERS | ChildrenTypeConstants.NSECTF_NONFOLDERS } ) )
			{
				item.parent = this;
				items.Add( item );
			}
			lock ( view )
			{
				view.Clear();
				view.AddRange( items );
			}
			return items;
		}

		public void RefreshView()
		{
			EnumerateChildren();
			Tell( "refresh", this );
		}

		public void AddChild( NSEItem item )
		{
			item.parent = this;
			lock ( view )
				view.Add( item );
			Tell( "add", item );
		}

		internal void RemoveFromView( NSEItem item )
		{
			lock ( view )
				view.Remove( item );
		}
	}
}
