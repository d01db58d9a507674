/*
 * Holds shared settings as static fields: the root folder name, icon, home-folder and mount paths
 * built once from the user profile and local application data, item-type codes, a data-format name
 * and delay values.
 */
using System;

namespace Tinker.AirMount
{
	public static class Constants
	{
		/// <summary>
		/// When true, DriveFile takes every file icon from the system image list by extension and
		/// leaves thumbnails to GetThumbnail.
		/// </summary>
		public static bool ENABLE_GET_THUMBNAIL_HOOK = true;
		public static string ROOT_FOLDER_NAME = "AirMount";
		public static string FILE_LOGGER_NAME = "logfile";
		public static string ROOT_FOLDER_ICON_PATH = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ) +
					"\\" + ROOT_FOLDER_NAME, "app.ico" );
		public static string FILE_SYSTEM_FOLDER_PATH = System.IO.Path.Combine( System.Environment.ExpandEnvironmentVariables( "%HOMEDRIVE%%HOMEPATH%" ), ROOT_FOLDER_NAME );
		public static string MOUNT_PATH = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ) + "\\Temp\\AirMount\\mnt";
		/// <summary>
		/// Written by DriveFile.Serialize as the item-type byte.
		/// </summary>
		public static int FILE_TYPE = 0;
		public static int FOLDER_TYPE = 1;
		public static string VFILES_DATA_FORMAT = "com.airmountdrive.vfiles";
		public static string NEW_FOLDER_VERB = "NewFolder";
		public static int FOLDER_DRAG_DELAY_MS = 250;
		public static int FILE_OPEN_DELAY_MS = 250;
	}
}
