/*
 * A single registry of DropSets keyed by Identifier, which relays their state to DriveBrowser.
 * AddDropSet registers a set and sends DropStart. UpdateDropSet adds items and sends DropUpdate
 * with progress 0. Later item and progress callbacks from each set send DropUpdate with the set's
 * current count and progress. CompleteDropSet removes the set and sends DropEnd. CancelDropSet
 * only flags the set and removes it.
 */
using NLog;
using System.Collections.Generic;
using Tinker.Kit;

namespace Tinker.AirMount
{
	internal class DropSetManager : IDropSetDelegate
	{
		private static readonly object instanceLock = new object();
		private static DropSetManager instance;
		public static DropSetManager Instance
		{
			get
			{
				if ( instance == null )
				{
					// The lock is taken only while no instance exists. The second check stops two
					// threads that both passed the first check from each creating one.
					lock ( instanceLock )
					{
						if ( instance == null )
						{
							instance = new DropSetManager();
						}
					}
				}
				return instance;
			}
		}

		private static Logger logger = NLog.LogManager.GetLogger( typeof( DropSetManager ).Name );
		private readonly object setsLock = new object();

		private Dictionary<string, DropSet> sets = new Dictionary<string, DropSet>();

		public DropSetManager()
		{
		}

		public void AddDropSet( DropSet set )
		{
			// Both Identifier and DeviceName are needed: the first keys the dictionary and the
			// second addresses DriveBrowser. Otherwise nothing is registered and DropStart is not
			// sent.
			if ( set == null || string.IsNullOrEmpty( set.Identifier ) || string.IsNullOrEmpty( set.DeviceName ) )
			{
				return;
			}
			set.SetDelegate = this;
			lock ( setsLock )
			{
				sets.Set( set.Identifier, set );
			}
			DriveBrowser.Instance.DropStart( set.DeviceName, set.Identifier );
		}

		public void UpdateDropSet( string identifier, List<DropSetItem> items )
		{
			if ( string.IsNullOrEmpty( identifier ) || items == null || items.Count == 0 )
			{
				return;
			}

			DropSet set = null;
			lock ( setsLock )
			{
				// An unknown identifier discards the items and sends no update. Items are added
				// while setsLock is held, and AddItem takes the set's own itemsLock inside it.
				if ( sets.TryGetValue( identifier, out set ) )
				{
					foreach ( DropSetItem item in items )
					{
						set.AddItem( item );
					}
				}
			}

			if ( set != null )
			{
				// Reports the item count after the additions, with progress reset to 0.
				DropUpdate( set.DeviceName, identifier, set.Count, 0 );
			}
		}

		public void RemoveDropSet( DropSet set )
		{
			if ( set == null )
			{
				return;
			}

			RemoveDropSet( set.Identifier );
		}

		public void RemoveDropSet( string identifier )
		{
			if ( string.IsNullOrEmpty( identifier ) )
			{
				return;
			}

			lock ( setsLock )
			{
				sets.Remove( identifier );
			}
		}

		public void RemoveAllDropSets()
		{
			lock ( setsLock )
			{
				sets.Clear();
			}
		}

		public DropSet DropSetWithIdentifier( string identifier )
		{
			if ( string.IsNullOrEmpty( identifier ) )
			{
				return null;
			}

			DropSet set = null;
			lock ( setsLock )
			{
				sets.TryGetValue( identifier, out set );
			}
			return set;
		}

		public void CancelDropSet( string identifier )
		{
			if ( string.IsNullOrEmpty( identifier ) )
			{
				return;
			}

			DropSet set = DropSetWithIdentifier( identifier );
			if ( set == null )
			{
				logger.Error( "FAILED to cancel drop set with identifier ({0}) due to drop set not found", identifier );
				return;
			}

			// The set is flagged before removal, so holders of the object can see the cancel. No
			// DropEnd is sent.
			set.Cancelled = true;
			RemoveDropSet( identifier );
		}

		public void CompleteDropSet( string identifier, bool success, string error )
		{
			if ( string.IsNullOrEmpty( identifier ) )
			{
				return;
			}

			// The set is looked up before removal so its DeviceName is still at hand for DropEnd.
			DropSet set = DropSetWithIdentifier( identifier );
			RemoveDropSet( identifier );
			if ( set != null )
			{
				DriveBrowser.Instance.DropEnd( set.DeviceName, identifier );
			}
		}

		private void DropUpdate( string deviceName, string dropID, uint totalItems, int progress )
		{
			DriveBrowser.Instance.DropUpdate( deviceName, dropID, totalItems, progress );
		}

		void IDropSetDelegate.DropSetDidUpdateItem( DropSet set, DropSetItem item, bool complete )
		{
			DropUpdate( set.DeviceName, set.Identifier, set.Count, set.Progress );
		}

		void IDropSetDelegate.DropSetDidUpdateProgress( DropSet set, int progress )
		{
			// Sends set.Progress, the value DropSet stored just before this callback.
			DropUpdate( set.DeviceName, set.Identifier, set.Count, set.Progress );
		}
	}
}
