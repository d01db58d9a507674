/*
 * Carries an item path and the path of its ready icon to IconReadyEvent handlers.
 */
using System;

namespace Tinker.AirMount
{
	public class IconReadyEventArgs : EventArgs
	{
		public IconReadyEventArgs(string itemPath, string iconPath)
		{
			ItemPath = itemPath;
            IconPath = iconPath;
		}
		public readonly string ItemPath;
		public readonly string IconPath;
	}
}
