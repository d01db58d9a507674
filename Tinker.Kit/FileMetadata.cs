using System;
using System.Text;
using Newtonsoft.Json;

namespace Tinker.Kit
{
	/// <summary>
	/// One item of a device as the drive service describes it, in its JSON form. ResourcePath uses
	/// "/" separators, and a path ending in "/" is a folder.
	/// </summary>
	public class FileMetadata
	{
		public string Identifier { get; set; }
		public string ResourcePath { get; set; }
		public DateTime ModificationDate { get; set; }
		public long FileSize { get; set; }
		public FilesystemPermission Permission { get; set; }

		[JsonIgnore]
		public bool IsDirectory => ResourcePath != null && ResourcePath.EndsWith( "/" );

		[JsonIgnore]
		public string WindowsResourcePath => ResourcePath?.Replace( '/', '\\' );

		[JsonIgnore]
		public byte[] JsonData => Encoding.UTF8.GetBytes( JsonConvert.SerializeObject( this ) );

		public FileMetadata()
		{ }

		public FileMetadata( byte[] jsonData ) : this( Encoding.UTF8.GetString( jsonData ) )
		{ }

		public FileMetadata( string json )
		{
			JsonConvert.PopulateObject( json, this );
		}

		public override string ToString()
		{
			return $"({ResourcePath}, {FileSize} bytes, {ModificationDate:o}, {Permission})";
		}
	}
}
