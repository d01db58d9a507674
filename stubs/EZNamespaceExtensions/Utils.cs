// Stand-in for LogicNP.EZNamespaceExtensions: the shell helpers, answered from the file name and the
// file itself instead of the Windows registry and system image list.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace LogicNP.EZNamespaceExtensions
{
	public static class Utils
	{
		private static readonly Dictionary<string, int> iconIndices = new Dictionary<string, int>( StringComparer.OrdinalIgnoreCase );

		/// <summary>One index per extension, the same for the whole session.</summary>
		public static int GetSystemIconIndexFromExtension( string extension, GetSystemIconIndexFlags flags )
		{
			lock ( iconIndices )
			{
				if ( !iconIndices.TryGetValue( extension ?? string.Empty, out int index ) )
					iconIndices[extension ?? string.Empty] = index = iconIndices.Count;
				return index;
			}
		}

		public static IntPtr LoadIconFromFile( string path, int width, int height )
		{
			try
			{
				using ( var bitmap = new Bitmap( path ) )
					return bitmap.GetHicon();
			}
			catch ( Exception )
			{
				return IntPtr.Zero;
			}
		}

		public static string GetFileType( string path )
		{
			return GetFileTypeFromExtension( path );
		}

		/// <summary>"JPG File" for a.jpg, as the shell names a type; "File" without an extension.</summary>
		public static string GetFileTypeFromExtension( string path )
		{
			string extension = Path.GetExtension( path ).TrimStart( '.' ).ToUpperInvariant();
			return extension.Length == 0 ? "File" : extension + " File";
		}

		public static Stream GetStreamFromStorage( IntPtr storage ) { throw new NotSupportedException(); }

		public static Stream GetStreamFromHGLOBAL( HandleRef hglobal ) { throw new NotSupportedException(); }
	}
}
