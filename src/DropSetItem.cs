/*
 * Holds one dropped file's path, size, expected group total and progress. Setting Progress, or
 * setting Complete to true, notifies ItemDelegate, which DropSet.AddItem assigns.
 */
namespace Tinker.AirMount
{
	internal class DropSetItem
	{
		private string filePath;
		private readonly object syncLock = new object();
		private bool complete;

		public long Filesize { get; set; }

		public string FilePath
		{
			get
			{
				lock ( this.syncLock )
				{
					return this.filePath;
				}
			}
			set
			{
				lock ( this.syncLock )
				{
					this.filePath = value;
				}
			}
		}

		public uint Total { get; set; }

		private int progress;
		public int Progress
		{
			get
			{
				lock ( syncLock )
				{
					return progress;
				}
			}
			set
			{
				lock ( syncLock )
				{
					this.progress = value;
					// The delegate is called while syncLock is still held.
					ItemDelegate?.DropSetItemDidUpdateProgress( this, this.progress );
				}
			}
		}

		public bool Complete
		{
			get
			{
				return this.complete;
			}
			set
			{
				this.complete = value;
				// Setting Complete to false raises no callback, while each assignment of true
				// raises one.
				if ( this.complete )
				{
					ItemDelegate?.DropSetItemDidComplete( this );
				}
			}
		}

		public IDropSetItemDelegate ItemDelegate { get; set; }
	}
}
