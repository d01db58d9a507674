/*
 * Reads the executing assembly's file version once, trims it to three dot-separated parts and
 * caches it. DriveFile and IconManager use it as a logger-name suffix.
 */
using LogicNP.EZNamespaceExtensions;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Tinker.Kit;

namespace Tinker.AirMount
{
	public static class LibraryInfo
	{
		private static string libVersion = string.Empty;

		public static string LibVersion
		{
			get
			{
				// An empty result is never cached, so a failed or empty lookup is retried on the
				// next read.
				if ( string.IsNullOrEmpty( libVersion ) )
				{
					try
					{
						FileVersionInfo fvi = FileVersionInfo.GetVersionInfo( Assembly.GetExecutingAssembly().Location );
						if ( fvi == null )
						{
							return string.Empty;
						}

						libVersion = fvi.FileVersion;
						// Removing the last component from the LibVersion, as we only need 
						// the first three components of the Version.
						if ( !string.IsNullOrEmpty( libVersion ) && libVersion.Split( '.' ).Count() > 3 )
						{
							int last = libVersion.LastIndexOf( '.' );
							libVersion = libVersion.Substring( 0, last );
						}
					}
					catch ( Exception )
					{
						libVersion = string.Empty;
					}
				}
				return libVersion;
			}
		}
	}
}
