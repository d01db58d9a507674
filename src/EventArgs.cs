/*
 * Event argument types that each carry one read-only string: an unmounted item's path, or a
 * cancelled drop's identifier.
 */
using System;

namespace Tinker.AirMount
{
	public class DeviceUnmountedEventArgs : EventArgs
	{
		public readonly string ItemPath;

		public DeviceUnmountedEventArgs( string itemPath )
		{
			this.ItemPath = itemPath;
		}
	}

	public class DropCancelledEventArgs : EventArgs
	{
		public readonly string DropID;

		public DropCancelledEventArgs( string dropID )
		{
			this.DropID = dropID;
		}
	}
}
