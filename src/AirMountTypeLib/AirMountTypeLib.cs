/*
 * Declares two COM interfaces, each with a fixed GUID. IDrive has methods that list, inspect,
 * create, delete, rename, move and read items by path, and that report drop progress. IDriveEvents
 * has dispatch members that report item and device changes. Strings cross as BSTRs and byte
 * payloads as SAFEARRAYs of unsigned bytes. ItemCreated, ItemDeleted, ItemRenamed and ItemMoved
 * take the same path arguments as CreateItem, DeleteItem, RenameItem and MoveItem, plus an error
 * string. Warning 1591 is suppressed, so these public members need no XML doc comments.
 */
#pragma warning disable 1591

namespace AirMountTypeLib
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The GUID is the interface's identity in COM, so changing it breaks binding with any peer
    /// built against the current value.
    /// </summary>
    [Guid("0C1F4D09-A2A1-4F3B-824C-4F8B69A15E8A")]
    internal interface IDrive
    {
        /// <summary>
        /// Ping takes and returns nothing, so its only result is whether the call goes through or
        /// fails.
        /// </summary>
        void Ping();
        int ContentsOfDirectoryAtPath([MarshalAs(UnmanagedType.BStr)][In] string path, out byte[] fileMetadata);
        int AttributesOfItemAtPath([MarshalAs(UnmanagedType.BStr)][In] string path, out byte[] fileMetadata);
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetMountPath([MarshalAs(UnmanagedType.BStr)][In] string path);
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetThumbnail([MarshalAs(UnmanagedType.BStr)][In] string path);
        int CreateItem([MarshalAs(UnmanagedType.BStr)][In] string namespacePath, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)][In] byte[] fileMetadata);
        int DeleteItem([MarshalAs(UnmanagedType.BStr)][In] string namespacePath);
        int RenameItem([MarshalAs(UnmanagedType.BStr)][In] string namespacePath, [MarshalAs(UnmanagedType.BStr)][In] string newNamespacePath);
        int MoveItem([MarshalAs(UnmanagedType.BStr)][In] string fromNamespacePath, [MarshalAs(UnmanagedType.BStr)][In] string toNamespacePath);
        void SetDragDropPaths([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)][In] byte[] namespacePaths);
        void SetOpenPaths([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)][In] byte[] namespacePaths);
        void DropStart([MarshalAs(UnmanagedType.BStr)][In] string deviceName, [MarshalAs(UnmanagedType.BStr)][In] string dropID);
        void DropUpdate([MarshalAs(UnmanagedType.BStr)][In] string deviceName, [MarshalAs(UnmanagedType.BStr)][In] string dropID, [In] uint itemsCount, [In] int progress);
        void DropEnd([MarshalAs(UnmanagedType.BStr)][In] string deviceName, [MarshalAs(UnmanagedType.BStr)][In] string dropID, [MarshalAs(UnmanagedType.BStr)][In] string error);
        /// <summary>
        /// The buffer is marshaled in and out, so bytes the callee writes are copied back into the
        /// caller's array. bytesRead says how many of them are valid. offset is a long, so
        /// positions past 2 GB fit.
        /// </summary>
        int ReadFile([MarshalAs(UnmanagedType.BStr)][In] string filePath, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)][In, Out] byte[] buffer, out int bytesRead, [In] long offset);
    }

    [Guid("B0F32604-36CB-4E56-A756-1A80F24BEAB3")]
    public interface IDriveEvents
    {
        /// <summary>
        /// Dispatch IDs are matched by number, not by name, so renumbering or reusing one breaks
        /// late-bound callers.
        /// </summary>
        [DispId(1)]
        void ItemUpdated([MarshalAs(UnmanagedType.BStr)][In] string itemPath);
        [DispId(2)]
        void ServerStopped();
        [DispId(3)]
        void IconReady([MarshalAs(UnmanagedType.BStr)][In] string itemPath, [MarshalAs(UnmanagedType.BStr)][In] string iconPath);
        [DispId(4)]
        void ItemCreated([MarshalAs(UnmanagedType.BStr)][In] string namespacePath, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)][In] byte[] fileMetadata, [MarshalAs(UnmanagedType.BStr)][In] string error);
        [DispId(5)]
        void ItemDeleted([MarshalAs(UnmanagedType.BStr)][In] string namespacePath, [MarshalAs(UnmanagedType.BStr)][In] string error);
        [DispId(6)]
        void ItemRenamed([MarshalAs(UnmanagedType.BStr)][In] string namespacePath, [MarshalAs(UnmanagedType.BStr)][In] string newNamespacePath, [MarshalAs(UnmanagedType.BStr)][In] string error);
        [DispId(7)]
        void ItemMoved([MarshalAs(UnmanagedType.BStr)][In] string fromNamespacePath, [MarshalAs(UnmanagedType.BStr)][In] string toNamespacePath, [MarshalAs(UnmanagedType.BStr)][In] string error);
        [DispId(8)]
        void DeviceUnmounted([MarshalAs(UnmanagedType.BStr)][In] string namespacePath);
        [DispId(9)]
        void DropCancelled([MarshalAs(UnmanagedType.BStr)][In] string dropID);
    }
}
