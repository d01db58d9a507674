using System;
using System.IO;
using System.Drawing;
using System.Drawing.IconLib;
using System.Drawing.Imaging;
using System.Linq;
using NLog;

namespace Tinker.AirMount
{
	internal class IconManager
	{
		private static Logger logger = LogManager.GetLogger( nameof( IconManager ) + LibraryInfo.LibVersion );

		/// <summary>
		/// Create an icon file next to the given image file, return true
		/// If failed, return false
		/// </summary>
		/// <param name="filePath">The path to retrieve image to create icon</param>
		/// <returns></returns>
		public bool CreateIconFromFilePath( string filePath )
		{
			if ( string.IsNullOrEmpty( filePath ) )
			{
				logger.Error( "Failed to create icon from filepath due to path/identifier is nil" );
				return false;
			}

			if ( !File.Exists( filePath ) )
			{
				logger.Error( "Failed to create icon from filepath ({0}) due to file does not exists", filePath );
				return false;
			}

			// Change the file extension to ico
			string newPath = Path.ChangeExtension( filePath, "ico" );

			try
			{
				// The image and its icon are made before the .ico is opened, so a failed load leaves
				// an older .ico at that path as it was. File.Create truncates that older file, so no
				// stale bytes are left after a shorter new icon.
				using ( Image image = RotatedImageBasedOnEXIF( filePath ) )
				{
					if ( image == null )
					{
						logger.Error( "Failed to create icon from filepath ({0}) due to image rotation error", filePath );
						return false;
					}

					using ( Icon icon = IconFromImage( image, 256, 256 ) )
					{
						if ( icon == null )
						{
							logger.Error( "Failed to create icon from filepath ({0}) due to icon from image error", filePath );
							return false;
						}

						using ( FileStream fs = File.Create( newPath ) )
							icon.Save( fs );
					}
				}
			}
			catch ( Exception e )
			{
				logger.Error( "Failed to create icon from file ({0}) at path ({1}) due to {2}", filePath, newPath, e.Message );
				return false;
			}
			return true;
		}

		/// <summary>
		/// Rotate image by data in EXIF for correct orientation display  
		/// </summary>
		/// <param name="filePath">the full path to the image file with EXIF data</param>
		/// <returns></returns>
		private Image RotatedImageBasedOnEXIF( string filePath )
		{
			if ( string.IsNullOrEmpty( filePath ) )
			{
				return null;
			}

			Image image;
			try
			{
				image = Image.FromFile( filePath );
			}
			catch ( Exception e )
			{
				logger.Error( "Failed to load image from file ({0}) due to {1}", filePath, e.Message );
				return null;
			}

			if ( image == null )
			{
				return null;
			}

			// 0x0112 is the EXIF Orientation tag, and only its first byte is read as the
			// orientation value.
			int exifOrientationID = 0x0112;
			RotateFlipType rotateFlipType = RotateFlipType.RotateNoneFlipNone;
			if ( image.PropertyIdList.Contains( exifOrientationID ) )
			{
				PropertyItem propertyItem = image.GetPropertyItem( exifOrientationID );
				rotateFlipType = GetRotateFlipTypeByExifOrientationData( propertyItem.Value[0] );
				if ( rotateFlipType != RotateFlipType.RotateNoneFlipNone )
				{
					image.RotateFlip( rotateFlipType );
				}
			}
			return image;
		}

		/// <summary>
		/// Generate RotateFlipType value by exifOrientationData
		/// </summary>
		/// <param name="orientation">EXIF Orientation value of the image file</param>
		/// <returns></returns>
		private RotateFlipType GetRotateFlipTypeByExifOrientationData( int orientation )
		{
			switch ( orientation )
			{
				// Orientation values that are unknown or out of range are treated as 1, meaning no
				// change.
				default:
				case 1:
					return RotateFlipType.RotateNoneFlipNone;
				case 2:
					return RotateFlipType.RotateNoneFlipX;
				case 3:
					return RotateFlipType.Rotate180FlipNone;
				case 4:
					return RotateFlipType.Rotate180FlipX;
				case 5:
					return RotateFlipType.Rotate90FlipX;
				case 6:
					return RotateFlipType.Rotate90FlipNone;
				case 7:
					return RotateFlipType.Rotate270FlipX;
				case 8:
					return RotateFlipType.Rotate270FlipNone;
			}
		}

		/// <summary>
		/// Change the size(width, height) of image before converting image to
		/// icon
		/// </summary>
		private Icon IconFromImage( Image inputImage, int width, int height )
		{
			float newWidth = width;
			float newHeight = height;

			// Try to resize image with width * height pixels, keeping the aspect ratio
			if ( inputImage.Width > inputImage.Height )
			{
				float Wratio = newWidth / inputImage.Width;
				newHeight = inputImage.Height * Wratio;
			}
			else
			{
				float Hratio = newHeight / inputImage.Height;
				newWidth = inputImage.Width * Hratio;
			}

			// Tweak the image to a new Bitmap with new size and
			// interpolation mode high quality bicubic
			Bitmap convertedImage = null;
			try
			{
				convertedImage = new Bitmap( (int)newWidth, (int)newHeight, PixelFormat.Format32bppArgb );
				using ( Graphics g = Graphics.FromImage( convertedImage ) )
				{
					// The canvas is cleared to transparent so any area the image doesn't cover
					// stays see-through in the icon.
					g.Clear( Color.Transparent );
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					g.DrawImage( inputImage, 0, 0, newWidth, newHeight );
				}
			}
			catch ( Exception e )
			{
				logger.Error( "Failed to create icon from image due to {0}", e.Message );
				convertedImage?.Dispose();
				return null;
			}

			// Create a icon resource based on our small image
			SingleIcon resizedIcon = new MultiIcon().Add( "Icon1" );
			using ( convertedImage )
				resizedIcon.CreateFrom( convertedImage );
			return resizedIcon.Icon;
		}
	}
}
