// Stand-in for LogicNP.EZNamespaceExtensions: the data object of a drag or a copy. It keeps what is
// set on it and answers from that; file descriptors come with their contents as streams.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LogicNP.EZNamespaceExtensions
{
	public class NSEDataObject
	{
		private readonly Dictionary<string, object> data = new Dictionary<string, object>();
		private FileDescriptor[] descriptors;
		private Stream[] contents;

		/// <summary>The namespace items being dragged, when the drag began in a namespace folder.</summary>
		public NSEItem[] Children { get; set; } = new NSEItem[0];
		public DragDropEffects PreferredDropEffect { get; set; }
		public DragDropEffects PerformedDropEffect { get; set; }
		public DragDropEffects PasteSucceded { get; set; }

		public void SetData( string format, object value ) { data[format] = value; }
		public bool GetDataPresent( string format ) { return data.ContainsKey( format ); }
		public object GetData( string format ) { return data.TryGetValue( format, out object value ) ? value : null; }

		/// <summary>The dragged items also travel as file descriptors with their streams.</summary>
		public void SetHasFileData()
		{
			SetFileContents( Children.Select( c => c.GetFileDescriptor() ).ToArray(), null );
		}

		/// <summary>Descriptors and their contents; null contents are read from Children on demand.</summary>
		public void SetFileContents( FileDescriptor[] fileDescriptors, Stream[] streams )
		{
			descriptors = fileDescriptors;
			contents = streams;
		}

		public FileDescriptor[] GetFileDescriptors() { return descriptors; }

		public object GetFileContent( int index )
		{
			return contents != null ? contents[index] : Children[index].GetStream();
		}

		public bool DidValidDrop() { return PerformedDropEffect != DragDropEffects.None; }

		public bool ShouldDeleteSource() { return PerformedDropEffect == DragDropEffects.Move; }
	}
}
