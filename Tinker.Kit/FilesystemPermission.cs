using System;

namespace Tinker.Kit
{
	/// <summary>
	/// What the user may do with an item on a device. Each right that the extension tests is a
	/// bit of its own; READ_ONLY is Read alone, and OWNER_ALL holds every right of the owner.
	/// </summary>
	[Flags]
	public enum FilesystemPermission : long
	{
		NotAvailable = 0,
		Read = 1,
		READ_ONLY = Read,
		WRITE_FILES = 32,
		WRITE_FOLDERS = 64,
		Write = 128,
		DELETE = 256,
		RENAME = 512,
		OWNER_ALL = Read | Write | DELETE | RENAME | WRITE_FILES | WRITE_FOLDERS,
		GROUP_READ_EXECUTE = 1024,
		OTHER_READ_EXECUTE = 2048
	}
}
