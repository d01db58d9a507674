using System;
using System.Collections.Generic;
using System.Linq;

namespace Tinker.Kit
{
	/// <summary>
	/// Extension helpers. Namespace paths start at the root "\" and may go on with "\" or "/"
	/// separators (Path.Combine joins with "/" under Mono), so the path helpers take both and skip
	/// empty parts.
	/// </summary>
	public static class Util
	{
		private static readonly char[] Separators = { '\\', '/' };

		public static void Set<TKey, TValue>( this Dictionary<TKey, TValue> dictionary, TKey key, TValue value )
		{
			dictionary[key] = value;
		}

		public static string PrettyPrint<T>( this List<T> list )
		{
			return list == null ? "null" : "[" + string.Join( ", ", list ) + "]";
		}

		public static string[] PathComponents( this string path )
		{
			return path.Split( Separators, StringSplitOptions.RemoveEmptyEntries );
		}

		public static string FirstPathComponent( this string path )
		{
			return path.PathComponents().FirstOrDefault() ?? string.Empty;
		}

		public static string LastPathComponent( this string path )
		{
			return path.PathComponents().LastOrDefault() ?? string.Empty;
		}

		public static string PathByTrimmingLeadingSlash( this string path )
		{
			return path.TrimStart( Separators );
		}

		public static string PathByTrimmingTrailingSlash( this string path )
		{
			return path.TrimEnd( Separators );
		}

		/// <summary>
		/// The path without its first component, in the "\" form with a leading "\":
		/// "\/Dev/Drive/a" gives "\Drive\a", and a path of one component gives "\".
		/// </summary>
		public static string PathByTrimmingFirstComponent( this string path )
		{
			return "\\" + string.Join( "\\", path.PathComponents().Skip( 1 ) );
		}

		public static string ToUnixPath( this string path )
		{
			return path.Replace( '\\', '/' );
		}
	}
}
