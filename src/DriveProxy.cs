/*
 * Forwards file-system operations to a lazily created Drive server object and turns the server's
 * callbacks into the events declared on Proxy. The DriveDelegate getter creates the Drive,
 * registers this instance as its IDriveEvents sink through a COM connection point, and starts the
 * ping timer. Every operation catches any failure, logs it and sets DriveDelegate to null. That
 * unsubscribes and clears the connection, so the next access builds a new one. A timer pings the
 * server and, after too many consecutive failures, stops itself and drops the connection. Lists
 * and metadata cross the boundary as UTF-8 JSON byte arrays converted with Newtonsoft.Json.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Tinker.AirMount;

using AirMountTypeLib;
using Tinker.Kit;
using System.Threading;
using static Tinker.Kit.Util;
using System.Runtime.InteropServices.ComTypes;

namespace Tinker.AirMount
{
	/// <summary>
	/// Implements IDriveEvents so that this instance can be passed to Advise and receive the
	/// server's callbacks, which the handlers below relay as Proxy events.
	/// </summary>
	public class DriveProxy : Proxy, IDriveEvents
	{
		// ==================================================
		// MARK:				PRIVATE PROPERTIES
		// ==================================================

		private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(DriveProxy).Name + LibraryInfo.LibVersion);

		/// <summary>
		/// Null while no ping timer runs; it is created, disposed and tested only under
		/// pingTimerLock.
		/// </summary>
		private Timer pingTimer;
		private object pingTimerLock = new object();
		/// <summary>
		/// The counter is checked before it is raised, so with a limit of 5 the connection is
		/// dropped on the sixth consecutive failed ping.
		/// </summary>
		private const int MAX_NUMBER_OF_PING_RETRY = 5;
		/// <summary>
		/// Counts consecutive failed pings and is reset to 0 by any success; it is guarded by
		/// pingRetryCounterLock because timer callbacks run on thread-pool threads.
		/// </summary>
		private int pingRetryCounter;
		private object pingRetryCounterLock = new object();

		// ==================================================
		// MARK:				PRIVATE VARIABLES
		// ==================================================

		private IConnectionPoint icp;

		/// <summary>
		/// Advise cookie for the current subscription; -1 means no subscription is active, and
		/// UnsubscribeEvents calls Unadvise only when the cookie is not -1.
		/// </summary>
		private int cookie = -1;

		/// <summary>
		/// The live server connection, or null when none exists; it is read and written only
		/// through DriveDelegate under driveDelegateLock.
		/// </summary>
		private IDrive driveDelegate;

		private object driveDelegateLock = new object();
		/// <summary>
		/// A read connects lazily: it creates a Drive when none is held and keeps it only if the
		/// event subscription succeeds. If that fails, the read returns null and the caller's call
		/// on it throws inside the caller's own try block. A write accepts only null, which tears
		/// the connection down; a non-null value is logged and ignored.
		/// </summary>
		private IDrive DriveDelegate
		{
			get
			{
				lock (driveDelegateLock)
				{
					if (driveDelegate == null)
					{
						try
						{
                            Drive drive = new Drive();
							// The Drive is discarded unless subscription succeeds, so a held
							// connection always has an event sink registered.
							if (SubscribeToEvents(drive))
							{
								driveDelegate = drive;
								// Restarts pinging, which may have been stopped after exhausted
								// retries; StartPingTimer does nothing if a timer already exists.
								StartPingTimer();
							}
						}
						catch (Exception e)
						{
							// Creation failures are logged and swallowed; driveDelegate stays null
							// and the next read tries again.
							logger.Error("{0} Failed to connect to server due to {1}", this, e.Message);
						}
						
					}
					return driveDelegate;
				}
			}
			set
			{
                lock (driveDelegateLock)
				{
					// Unsubscribes before clearing, while icp and cookie still belong to the
					// connection being dropped.
					if (value == null)
					{
                        UnsubscribeEvents();
                        driveDelegate = value;
						return;
					}
					else
					{
                        logger.Error("{0} Attempt to overwrite the existing server connection", this);
                    }
				}
			}
		}

		// ==================================================
		// MARK:				CLASS LIFE CYCLE
		// ==================================================

		public DriveProxy()
		{
			logger.Debug("{0} Created", this);

			// Pinging starts before any connection exists; the first tick reads DriveDelegate and
			// so connects in the background about one second after construction.
			StartPingTimer();
		}

		~DriveProxy()
		{
			logger.Debug("{0} Dealloc", this);

			// The timer is stopped first, so later ticks return early instead of reading
			// DriveDelegate.
			StopPingTimer();
            
			UnsubscribeEvents();
		}

		public override string ToString()
		{
			// The instance hash code in parentheses prefixes every log line and tells proxies
			// apart.
			return $"({GetHashCode()})";
		}

		// ==================================================
		// MARK:				EVENT NOTIFICATIONS
		// ==================================================

		private bool SubscribeToEvents(Drive drive)
		{
            try {
                // If the Drive exposes no connection points, the cast throws InvalidCastException,
                // and the catch turns that into a false result.
                IConnectionPointContainer cpc = (IConnectionPointContainer)drive;
                Guid iid = typeof(IDriveEvents).GUID;
                cpc.FindConnectionPoint(ref iid, out icp);
                icp.Advise(this, out cookie);
                // Zero is treated like -1, as no subscription; the field is reset to -1 so
                // UnsubscribeEvents will not call Unadvise with it.
                if (cookie == -1 || cookie == 0)
				{
					logger.Error("{0} Failed to subscribe to events due to cookie not set", this);
					cookie = -1;
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				logger.Error("{0} Failed to subscribe to events due to {1}", this, e.ToString());
			}
            return false;
		}

		private void UnsubscribeEvents()
		{
			try
			{
				// This has no effect when no subscription is active, for example when connecting
				// never succeeded.
				if (cookie != -1)
				{
                    // If Unadvise throws, the cookie is left unchanged and the failure is only
                    // logged.
                    icp.Unadvise(cookie);
                    cookie = -1;
				}
			}
			catch (Exception e)
			{
				logger.Error("{0} Failed to unsubscribe events due to {1}", this, e.Message);
			}
		}

		// ==================================================
		// MARK:				PROTOCOL - OPERATIONS
		// ==================================================

		public override FileMetadata[] ContentsOfDirectory(string path)
		{
			logger.Debug("{0} will get CONTENTS OF DIRECTORY at {1}", this, path);
            // Every failure returns null, not an empty array, including an empty path, so callers
            // must check for null.
            if (string.IsNullOrEmpty(path))
			{
				logger.Error("{0} FAILED to get CONTENTS OF DIRECTORY of item due to path is null", this);
				return null;
			}

			byte[] jsonData = null;
			try
			{
				// The server fills jsonData with a UTF-8 JSON array of strings, each string one
				// serialized metadata record.
				DriveDelegate.ContentsOfDirectoryAtPath(path, out jsonData);
			}
			catch(Exception e)
			{
				// Any failure drops the connection so the next call reconnects, including the
				// NullReferenceException when no connection could be made; the other operations
				// below follow the same pattern.
				DriveDelegate = null;
                logger.Error("{0} Failed to get CONTENTS OF DIRECTORY at {1} due to {2}", this, path, e.Message);
				return null;
			}
            if (jsonData == null || jsonData.Length == 0)
			{
				logger.Error("{0} Failed to get CONTENTS OF DIRECTORY at {1} due to data is nil", this, path);
				return null;
			}

			string[] metadataStrings = MetadataStringsFromJSONData(jsonData);
			// An empty JSON array also returns null rather than an empty result.
			if (metadataStrings == null || metadataStrings.Count() == 0)
			{
				logger.Error("{0} Failed to get CONTENTS OF DIRECTORY at {1} due to metadata list is empty", this, path);
				return null;
			}

			// Entries that FileMetadata cannot parse are skipped, so for a list of three with one
			// bad entry the result has two elements.
			FileMetadata[] metadatas = MetadataArrayFromMetadataStrings(metadataStrings);
			logger.Debug("{0} Did get contents of directory at {1}, total count: {2}",this, path, metadatas == null ? 0 : metadatas.Count());
			return metadatas;
		}

		public override FileMetadata AttributesOfItem(string path)
		{
			logger.Debug("{0} will get ATTRIBUTES of item at {1}", this, path);

			if (string.IsNullOrEmpty(path))
			{
				logger.Error("{0} FAILED to get ATTRIBUTES of item due to path is null", this);
				return null;
			}

			byte[] jsonData = null;
			try
			{
				// Unlike directory contents, the whole reply here is one metadata record, passed
				// as raw bytes to FileMetadata.
				DriveDelegate.AttributesOfItemAtPath(path, out jsonData);
			}
			catch (Exception e)
			{
				DriveDelegate = null;
				logger.Error("{0} Failed to get ATTRIBUTES of item at {1} due to {2}", this, path, e.Message);
				return null;
			}
			if (jsonData == null || jsonData.Length == 0)
			{
				logger.Error("{0} Failed to get ATTRIBUTES of item at {1} due to data is null", this, path);
				return null;
			}

			FileMetadata metadata = new FileMetadata(jsonData);
			logger.Debug("{0} Did get attributes of item at {1}", this, path);

			return metadata;
		}

		public override string GetMountPath(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				logger.Error("{0} FAILED to get MOUNT PATH of item due to path is null", this);
				return null;
			}

			string mountPath = null;
			try
			{
				mountPath = DriveDelegate.GetMountPath(path);
			}
			catch (Exception e)
			{
				DriveDelegate = null;
				logger.Error("{0} Failed to get MOUNT PATH of item at {1} due to {2}", this, path, e.Message);
				return null;
			}
			// An empty mount path is treated as failure and reported as null.
			if(string.IsNullOrEmpty(mountPath))
			{
				logger.Error("{0} Failed to get MOUNT PATH of item at {1} due to data is nil", this, path);
				return null;
			}

			return mountPath;
		}

		public override string GetThumbnail(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				logger.Error("{0} FAILED to get THUMBNAIL PATH of item due to path is null", this);
				return null;
			}

			string thumbnailPath = null;
			try
			{
				thumbnailPath = DriveDelegate.GetThumbnail(path);
			}
			catch (Exception e)
			{
				DriveDelegate = null;
				logger.Error("{0} Failed to get THUMBNAIL PATH of item at {1} due to {2}", this, path, e.Message);
				return null;
			}
			// An empty thumbnail path is returned as null without logging an error.
			if (string.IsNullOrEmpty(thumbnailPath))
			{
				return null;
			}

			return thumbnailPath;
		}

		public override void CreateItem(string path, FileMetadata metadata)
		{
			logger.Debug("{0} will CREATEITEM at {1}", this, path);
            if (string.IsNullOrEmpty(path) || metadata == null)
			{
				// The message names the path whenever metadata is present, since then the path
				// must be the empty argument.
				logger.Error("{0} FAILED to CREATEITEM at path ({1}) due to {2} is null", this, path, metadata != null ? "path" : "metadata");
				return;
			}

			int errorCode = -1;
			try
			{
				errorCode = DriveDelegate.CreateItem(path, metadata.JsonData);
			}
			catch (Exception e)
			{
				DriveDelegate = null;
				logger.Error("{0} Failed to CREATEITEM at {1} due to {2}", this, path, e.Message);
				return;
			}
			// Only 0 from the server counts as success; any other code is logged and the method
			// returns, giving the caller no signal.
			if (errorCode != 0)
			{
				logger.Error("{0} Failed to CREATEITEM at {1} due to (Error Code: {2})", this, path, errorCode);
				return;
			}

			logger.Debug("{0} did CREATEITEM at {1}", this, path);
		}

		public override void DeleteItem(string path)
		{
			logger.Debug("{0} will DELETEITEM at {1}", this, path);
			if (string.IsNullOrEmpty(path))
			{
				logger.Error("{0} FAILED to DELETEITEM at path ({1}) due to path is null", this, path);
				return;
			}

			int errorCode = -1;
			try
			{
				errorCode = DriveDelegate.DeleteItem(path);
			}
			catch (Exception e)
			{
				DriveDelegate = null;
				logger.Error("{0} Failed to DELETEITEM at {1} due to {2}", this, path, e.Message);
				return;
			}
			if (errorCode != 0)
			{
				logger.Error("{0} Failed to DELETEITEM at {1} due to Error Code: ({2})", this, path, errorCode);
				return;
			}

			logger.Debug("{0} did DELETEITEM at {1}", this, path);
		}

		public override void RenameItem(string path, string newPath)
		{
			logger.Debug("{0} will RENAMEITEM from {1} to {2}", this, path, newPath);
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(newPath))
			{
				logger.Error("{0} FAILED to RENAMEITEM from {1} to {2} due to path is null", this, path, newPath);
				return;
			}

			int errorCode = -1;
			try
			{
				errorCode = DriveDelegate.RenameItem(path, newPath);
			}
			catch (Exception e)
			{
				DriveDelegate = null;
				logger.Error("{0} FAILED to RENAMEITEM from {1} to {2} due to {3}", this, path, newPath, e.Message);
				return;
			}
			if (errorCode != 0)
			{
				logger.Error("{0} FAILED to RENAMEITEM from {1} to {2} due to Error Code: ({3})", this, path, newPath, errorCode);
				return;
			}

			logger.Debug("{0} did RENAMEITEM from {1} to {2}", this, path, newPath);
		}

		public override void MoveItem(string from, string to, bool dryRun = true)
		{
			logger.Debug("{0} will MOVEITEM from {1} to {2}", this, from, to);
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
			{
				logger.Error("{0} FAILED to MOVEITEM from {1} to {2} due to path is null", this, from, to);
				return;
			}

			int errorCode = -1;
			try
			{
				errorCode = DriveDelegate.MoveItem(from, to);
			}
			catch (Exception e)
			{
				DriveDelegate = null;
				logger.Error("{0} FAILED to MOVEITEM from {1} to {2} due to {3}", this, from, to, e.Message);
				return;
			}
			if (errorCode != 0)
			{
				logger.Error("{0} FAILED to MOVEITEM from {1} to {2} due to Error Code: ({3})", this, from, to, errorCode);
				return;
			}

			logger.Debug("{0} did MOVEITEM from {1} to {2}", this, from, to);
		}

        public override void SetDragDropPaths(string[] paths)
        {
			// The null-conditional keeps this log line from throwing before the null check below.
			logger.Debug($"{this} will SETDRAGDROPPATHS ({paths?.ToList().PrettyPrint()})");
            if (paths == null || paths.Count() == 0)
            {
				logger.Error($"{this} FAILED to SETDRAGDROPPATHS due to path is null");
				return;
			}

			// Paths go to the server as UTF-8 JSON bytes; a null result here means serialization
			// failed.
			byte[] jsonData = JSONDataFromStrings(paths);
			if (jsonData == null || jsonData.Count() == 0)
			{
				logger.Error($"{this} FAILED to SETDRAGDROPPATHS due to JSON data is null");
				return;
			}

			try
			{
				DriveDelegate.SetDragDropPaths(jsonData);
			}
			catch (Exception e)
			{
                DriveDelegate = null;
                logger.Error("{0} FAILED to SETDRAGDROPPATHS ({1}) due to {2}", this, paths.ToList().PrettyPrint(), e.Message);
				return;
			}

            logger.Debug("{0} did SETDRAGDROPPATHS ({1})", this, paths.ToList().PrettyPrint());
        }

        public override void SetOpenPaths(string[] paths)
        {
			logger.Debug("{0} will SETOPENPATHS ({1})", this, paths?.ToList().PrettyPrint());
            if (paths == null || paths.Count() == 0)
			{
				logger.Error("{0} FAILED to SETOPENPATHS due to path is null", this);
				return;
			}

			byte[] jsonData = JSONDataFromStrings(paths);
			if (jsonData == null || jsonData.Count() == 0)
			{
				logger.Error("{0} FAILED to SETOPENPATHS due to JSON data is null", this);
				return;
			}

			try
			{
				DriveDelegate.SetOpenPaths(jsonData);
			}
			catch (Exception e)
			{
                DriveDelegate = null;
                logger.Error("{0} FAILED to SETOPENPATHS ({1}) due to {2}", this, paths.ToList().PrettyPrint(), e.Message);
				return;
			}

			logger.Debug("{0} did SETOPENPATHS ({1})", this, paths.ToList().PrettyPrint());
		}

        public override void DropStart(string deviceName, string dropID)
        {
            logger.Debug("{0} will DROPSTART with identifier ({1}) for device ({2})", this, dropID, deviceName);
			if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(dropID))
			{
				logger.Error("{0} FAILED to DROPSTART due to device name/identifier is null", this);
				return;
			}

            try
            {
                DriveDelegate.DropStart(deviceName, dropID);
            }
            catch (Exception e)
            {
                DriveDelegate = null;
                logger.Error("{0} FAILED to DROPSTART with identifier ({1}) for device ({2}) due to {3}", this, dropID, deviceName, e.Message);
                return;
            }

            logger.Debug("{0} did DROPSTART with identifier ({1}) for device ({2})", this, dropID, deviceName);
		}

		public override void DropUpdate(string deviceName, string dropID, uint itemsCount, int progress)
		{
			// A zero items count is rejected along with empty names, under the same log message;
			// unlike the other drop calls, this method writes no debug log.
			if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(dropID) || itemsCount == 0)
			{
				logger.Error("{0} FAILED to DROPUPDATE due to device name/identifier is null", this);
				return;
			}

			try
			{
				DriveDelegate.DropUpdate(deviceName, dropID, itemsCount, progress);
			}
			catch (Exception e)
			{
                DriveDelegate = null;
				logger.Error("{0} FAILED to DROPUPDATE with identifier ({1}) for device ({2}),items ({3}), progress ({4}) due to {5}", this, dropID, deviceName, itemsCount, progress, e.Message);
            }
        }

        public override void DropEnd(string deviceName, string dropID, string error)
        {
            logger.Debug("{0} will DROPEND with identifier ({1}) for device ({2}) with error info ({3})", this, dropID, deviceName, error);
			if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(dropID))
			{
				logger.Error("{0} FAILED to DROPEND due to device name/identifier is null", this);
				return;
			}

            try
            {
                // The error argument is passed through unchecked and may be null or empty.
                DriveDelegate.DropEnd(deviceName, dropID, error);
            }
            catch (Exception e)
            {
                DriveDelegate = null;
                logger.Error("{0} FAILED to DROPEND with identifier ({1}) for device ({2}) due to {3}", this, dropID, deviceName, e.Message);
                return;
            }
            logger.Debug("{0} did DROPEND with identifier ({1}) for device ({2}) with error info ({3})", this, dropID, deviceName, error);
		}

		private string[] MetadataStringsFromJSONData(byte[] jsonData)
		{
			// Returns null for empty input, text that decodes to nothing, or invalid JSON; a JSON
			// literal null also deserializes to null.
			if (jsonData == null || jsonData.Length == 0) return null;

			string metadataStrings = null;

			try
			{

#region CONVERT DATA TO UTF8 STRING

				metadataStrings = Encoding.UTF8.GetString(jsonData);
				if (string.IsNullOrEmpty(metadataStrings))
				{
					logger.Error("Failed to decode JSON data as UTF8 string");
					return null;
				}

#endregion CONVERT DATA TO UTF8 STRING

				// Expects a JSON array of strings; any other shape throws, is logged, and gives
				// null.
				return JsonConvert.DeserializeObject<string[]>(metadataStrings);
			}
			catch (Exception e)
			{
				logger.Error("{0} Failed to de-serialize JSON data to string array due to {1}", this, e.Message);
			}
			return null;
		}

		private byte[] JSONDataFromStrings(string[] array)
		{
			if (array == null || array.Count() == 0) return null;

			byte[] jsonData = null;
			try
			{

#region SERIALIZE ARRAY TO JSON STRING
                // Serializes, for example, the array of "x" and "y" to the text ["x","y"] before
                // UTF-8 encoding.
                string jsonStrings = JsonConvert.SerializeObject(array);
				if (string.IsNullOrEmpty(jsonStrings))
				{
					logger.Error("Failed to serialize array as JSON string");
					return null;
				}

#endregion SERIALIZE ARRAY TO JSON STRING

#region CONVERT DATA TO UTF8 STRING

				jsonData = Encoding.UTF8.GetBytes(jsonStrings);

#endregion CONVERT DATA TO UTF8 STRING

			}
			catch (Exception e)
			{
				logger.Error("Failed to serialize array as JSON string due to {0}", e.Message);
				return null;
			}
			return jsonData;
		}

		private FileMetadata[] MetadataArrayFromMetadataStrings(string[] metadataStrings)
		{
			if (metadataStrings == null || metadataStrings.Count() == 0) return null;

			List<FileMetadata> metadatas = new List<FileMetadata>();
			foreach (string metadataString in metadataStrings)
			{
				try
				{
					FileMetadata metadata = new FileMetadata(metadataString);
					metadatas.Add(metadata);
				}
				catch (Exception e)
				{
					logger.Error("{0} Failed to create FileMetadata array from from strings due to {1}", this, e.Message);
				}
			}
			return metadatas.ToArray();
		}

		// ==================================================
		// MARK:				EVENT HANDLERS
		// ==================================================

		public void ServerStopped()
		{
            // The timer is stopped first so later ticks return early instead of reading
            // DriveDelegate, whose getter would otherwise reconnect to the stopped server.
            StopPingTimer();
            DriveDelegate = null;
        }

		public void ItemUpdated(string namespacePath)
		{
			logger.Debug("{0} ITEMUPDATED at {1}", this, namespacePath);

			ItemUpdatedEventArgs e = new ItemUpdatedEventArgs(namespacePath);
			OnItemUpdated(e);
		}

		public void IconReady(string namespacePath, string iconPath)
		{
            logger.Debug("{0} ICONREADY for item ({1}) at ({2})", this, namespacePath, iconPath);

			IconReadyEventArgs e = new IconReadyEventArgs(namespacePath, iconPath);
			OnIconReady(e);
		}

		public void ItemCreated(string namespacePath, byte[] fileMetadata, string error)
		{
            logger.Debug("{0} ITEMCREATED at ({1}), error({2})", this, namespacePath, error);

			// The metadata bytes are parsed into a FileMetadata before the event is raised.
			ItemCreatedEventArgs e = new ItemCreatedEventArgs(namespacePath, new FileMetadata(fileMetadata), error);
			OnItemCreated(e);
		}

		public void ItemDeleted(string namespacePath, string error)
		{
			logger.Debug("{0} ITEMDELETED at ({1}), error({2})", this, namespacePath, error);

			ItemDeletedEventArgs e = new ItemDeletedEventArgs(namespacePath, error);
			OnItemDeleted(e);
		}

		public void ItemRenamed(string namespacePath, string newNamespacePath, string error)
		{
            logger.Debug("{0} ITEMRENAMED from ({1}) to ({2}), error({3})", this, namespacePath, newNamespacePath, error);
            ItemRenamedEventArgs e = new ItemRenamedEventArgs(namespacePath, newNamespacePath, error);
			OnItemRenamed(e);
		}

		public void ItemMoved(string fromNamespacePath, string toNamespacePath, string error)
		{
            logger.Debug("{0} ITEMMOVED from ({1}) to ({2}), error({3})", this, fromNamespacePath, toNamespacePath, error);
            ItemMovedEventArgs e = new ItemMovedEventArgs(fromNamespacePath, toNamespacePath, error);
			OnItemMoved(e);
		}

		public void DeviceUnmounted(string namespacePath)
		{
			logger.Debug("{0} DEVICEUNMOUNTED at {1}", this, namespacePath);

			DeviceUnmountedEventArgs e = new DeviceUnmountedEventArgs(namespacePath);
			OnDeviceUnmounted(e);
		}

		public void DropCancelled(string dropID)
		{
			logger.Debug("{0} DROPCANCELLED with identifier ({1})", this, dropID);

			DropCancelledEventArgs e = new DropCancelledEventArgs(dropID);
			OnDropCancelled(e);
		}

		// ==================================================
		// MARK:				PING MANAGEMENT
		// ==================================================

		private void StartPingTimer()
		{
			lock(pingTimerLock)
			{
				if(pingTimer != null) return;
				// The first tick comes after 1000 ms, then one every 2000 ms; the null check above
				// keeps a second timer from being created.
				pingTimer = new Timer(PingTimerCallback, null, 1000, 2000);
			}
		}

		private void StopPingTimer()
		{
			lock (pingTimerLock)
			{
				if (pingTimer == null) return;
				pingTimer.Dispose();
				pingTimer = null;
			}
		}

		private bool IsPingTimerRunning()
		{
			lock (pingTimerLock)
			{
				return (pingTimer != null);
			}
		}

		private void PingTimerCallback(object stateInfo)
		{
			bool result = false;

			try
			{
				// A tick already queued when the timer was disposed can still run; it resets the
				// counter and exits without touching the connection.
				if (!IsPingTimerRunning())
				{
					ResetPingRetryCounter();
					return;
				}

				// Reading DriveDelegate here also connects when no connection exists; if
				// connecting fails, the getter returns null and the call throws, which counts as a
				// failed ping.
				DriveDelegate.Ping();
				result = true;
            }
            catch (Exception e)
            {
                logger.Error("{0} Failed to Ping server due to {1}", this, e.Message);
            }

			if (result)
			{
				ResetPingRetryCounter();
			}
			else
			{
				// Trace with the limit of 5: failures one to five raise the counter from 0 to 5,
				// and the sixth sees 5, stops the timer, resets the counter and drops the
				// connection. Pinging then resumes only when a later DriveDelegate read
				// reconnects.
				if (IsPingRetryExhausted())
				{
					StopPingTimer();
                    ResetPingRetryCounter();
                    DriveDelegate = null;
                }
				else
				{
					IncrementPingRetryCounter();
				}
			}
		}

		private void IncrementPingRetryCounter()
		{
			lock(pingRetryCounterLock)
			{
				pingRetryCounter++;
			}
		}

		private bool IsPingRetryExhausted()
		{
			lock (pingRetryCounterLock)
			{
				// Callbacks that overlap can each increment the counter after one check, so it may
				// pass the limit; any count at or above it is exhausted.
				return (pingRetryCounter >= MAX_NUMBER_OF_PING_RETRY);
			}
		}

		private void ResetPingRetryCounter()
		{
			lock(pingRetryCounterLock)
			{
				pingRetryCounter = 0;
			}
		}
	}
}
