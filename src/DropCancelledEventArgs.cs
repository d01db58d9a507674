using System;

using Tinker.Kit;

namespace Tinker.AirMount
{
	/// <summary>
	/// Raised when the service cancels a drop; InstanceID is the drop identifier.
	/// </summary>
	public class DropCancelledEventArgs : EventArgs
	{
		public DropCancelledEventArgs(string id)
		{
            InstanceID = id;
		}
        public readonly string InstanceID;
	}
}
