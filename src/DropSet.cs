/*
 * Tracks one group of dropped items, keyed by file path, and sums their sizes, counts and
 * progress. Each added DropSetItem reports back through IDropSetItemDelegate. The set turns those
 * reports into a completion flag or a percentage and passes them to SetDelegate. The item
 * dictionary is guarded by itemsLock and the cancel flag by its own lock.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using Tinker.Kit;

namespace Tinker.AirMount
{
	internal class DropSet : IDropSetItemDelegate
	{
		private static Logger logger = LogManager.GetLogger( typeof( DropSet ).Name );

		public string Identifier { get; }

		public string DeviceName { get; set; }

		private int progress;
		public int Progress { get { return this.progress; } }

		public long TotalSize
		{
			get
			{
				lock ( itemsLock )
				{
					long size = 0;
					foreach ( DropSetItem item in items.Values )
					{
						size += item.Filesize;
					}
					return size;
				}
			}
		}

		public uint Count
		{
			get
			{
				lock ( itemsLock )
				{
					return (uint)items.Count;
				}
			}
		}

		public uint ExpectedItemCount
		{
			get
			{
				lock ( itemsLock )
				{
					if ( items.Count <= 0 )
					{
						return 0;
					}
					return items.First().Value.Total;
				}
			}
		}

		public string Error { get; set; }

		private bool cancelled;
		/// <summary>
		/// Uses a lock separate from itemsLock, so reading or setting it never waits on item
		/// changes.
		/// </summary>
		public bool Cancelled
		{
			get
			{
				lock ( cancelLock )
				{
					return this.cancelled;
				}
			}
			set
			{
				lock ( cancelLock )
				{
					this.cancelled = value;
				}
			}
		}

		public IDropSetDelegate SetDelegate { get; set; }

		private Dictionary<string, DropSetItem> items = new Dictionary<string, DropSetItem>();
		private readonly object itemsLock = new object();
		private readonly object cancelLock = new object();

		public DropSet( string identifier, string deviceName )
		{
			Identifier = identifier;
			DeviceName = deviceName;
		}

		public void AddItem( DropSetItem item )
		{
			// Items without a path are dropped silently because the path is the dictionary key.
			if ( item == null || string.IsNullOrEmpty( item.FilePath ) )
			{
				return;
			}
			item.ItemDelegate = this;
			lock ( itemsLock )
			{
				items.Set( item.FilePath, item );
			}
		}

		public void RemoveItem( string filePath )
		{
			if ( string.IsNullOrEmpty( filePath ) )
			{
				return;
			}
			lock ( itemsLock )
			{
				items.Remove( filePath );
			}
		}

		public void RemoveItem( DropSetItem item )
		{
			if ( item == null || string.IsNullOrEmpty( item.FilePath ) )
			{
				return;
			}
			lock ( itemsLock )
			{
				items.Remove( item.FilePath );
			}
		}

		public void RemoveAllItems()
		{
			lock ( itemsLock )
			{
				items.Clear();
			}
		}

		public DropSetItem ItemForFilePath( string filePath )
		{
			if ( string.IsNullOrEmpty( filePath ) )
			{
				return null;
			}
			DropSetItem item = null;
			lock ( itemsLock )
			{
				this.items.TryGetValue( filePath, out item );
			}
			return item;
		}

		void IDropSetItemDelegate.DropSetItemDidComplete( DropSetItem item )
		{
			// The values are copied under itemsLock, then each item's Complete is read outside it.
			List<DropSetItem> values = null;
			lock ( itemsLock )
			{
				values = items.Values.ToList();
			}

			bool complete = true;
			foreach ( DropSetItem currentItem in values )
			{
				if ( !currentItem.Complete )
				{
					complete = false;
					break;
				}

				// The set counts as done only when every item is Complete and Count has reached
				// ExpectedItemCount. For example, three complete items with Total 5 give 3 < 5, so
				// complete is false and the warning is logged. An empty set skips the loop and
				// reports true.
				if ( this.Count < this.ExpectedItemCount )
				{
					logger.Warn( "All drop set items are completed ({0}), but the number of items does not match (expected: {1}, actual: {2})", Identifier, ExpectedItemCount, Count );
					complete = false;
				}
			}

			this.SetDelegate?.DropSetDidUpdateItem( this, item, complete );
		}

		void IDropSetItemDelegate.DropSetItemDidUpdateProgress( DropSetItem item, int progress )
		{
			List<DropSetItem> values = null;
			lock ( itemsLock )
			{
				values = items.Values.ToList();
			}

			// Each item's Progress is read outside itemsLock, from the snapshot.
			int sumProgress = 0;
			foreach ( DropSetItem currentItem in values )
			{
				sumProgress += currentItem.Progress;
			}

			if ( this.ExpectedItemCount == 0 )
			{
				this.progress = 0;
			}
			else
			{
				// Averages over the expected count, so items not yet added count as zero. For
				// example, items at 100 and 50 with Total 4 give 150 / 4 = 37.5, which floors to
				// 37.
				double percentage = (double)sumProgress / ExpectedItemCount;
				this.progress = (int)Math.Floor( percentage );
			}

			this.SetDelegate?.DropSetDidUpdateProgress( this, this.progress );
		}
	}
}
