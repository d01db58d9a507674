// Stand-in for IconLib (namespace System.Drawing.IconLib), which IconManager uses to turn a picture
// into an icon. SingleIcon writes the picture as a 32-bit icon image and reads it back as a
// System.Drawing.Icon, so that Icon.Save gives a valid .ico file.
using System.Collections.Generic;
using System.IO;

namespace System.Drawing.IconLib
{
	public class MultiIcon
	{
		private readonly List<SingleIcon> icons = new List<SingleIcon>();

		public SingleIcon Add( string name )
		{
			var icon = new SingleIcon( name );
			icons.Add( icon );
			return icon;
		}
	}

	public class SingleIcon
	{
		private byte[] data;

		internal SingleIcon( string name ) { Name = name; }

		public string Name { get; }

		public Icon Icon => data == null ? null : new Icon( new MemoryStream( data ) );

		/// <summary>
		/// One image of the icon file format: the directory, a bitmap header of twice the height,
		/// the BGRA rows bottom-up, then an all-zero AND mask (the alpha channel carries the shape).
		/// Mono reads the size 256, which the format stores as 0, as 0, so a larger picture is
		/// scaled down to 255.
		/// </summary>
		public void CreateFrom( Bitmap bitmap )
		{
			double scale = 255.0 / Math.Max( bitmap.Width, bitmap.Height );
			if ( scale < 1 )
				bitmap = new Bitmap( bitmap, (int)( bitmap.Width * scale ), (int)( bitmap.Height * scale ) );
			int width = bitmap.Width, height = bitmap.Height;
			int maskStride = ( width + 31 ) / 32 * 4;
			int imageSize = 40 + width * height * 4 + maskStride * height;

			using ( var stream = new MemoryStream() )
			using ( var writer = new BinaryWriter( stream ) )
			{
				writer.Write( (short)0 );
				writer.Write( (short)1 );
				writer.Write( (short)1 );
				writer.Write( (byte)width );
				writer.Write( (byte)height );
				writer.Write( (byte)0 );
				writer.Write( (byte)0 );
				writer.Write( (short)1 );
				writer.Write( (short)32 );
				writer.Write( imageSize );
				writer.Write( 22 );

				writer.Write( 40 );
				writer.Write( width );
				writer.Write( height * 2 );
				writer.Write( (short)1 );
				writer.Write( (short)32 );
				writer.Write( 0 );
				writer.Write( imageSize - 40 );
				writer.Write( 0 );
				writer.Write( 0 );
				writer.Write( 0 );
				writer.Write( 0 );

				for ( int y = height - 1; y >= 0; y-- )
					for ( int x = 0; x < width; x++ )
						writer.Write( bitmap.GetPixel( x, y ).ToArgb() );
				writer.Write( new byte[maskStride * height] );
				writer.Flush();
				data = stream.ToArray();
			}
		}
	}
}
