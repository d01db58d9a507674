/*
 * Carries the source and destination paths of a move, plus the server's error text, to
 * ItemMovedEvent handlers.
 */
using System;

using Tinker.Kit;

namespace Tinker.AirMount
{
	public class ItemMovedEventArgs : EventArgs
	{
        public ItemMovedEventArgs(string fromPath, string toPath, string error)
		{
			FromPath = fromPath;
			ToPath = toPath;
			Error = error;
		}
		public readonly string FromPath;
		public readonly string ToPath;
		public readonly string Error;
	}
}
