/*
 * Declares the contract between the host program and a storage plugin. A module hands out a
 * factory, which is initialized with the virtual directories and a manager, reports a directory's
 * status and creates one request handler per session context. The handler carries out directory
 * and file operations. Through the context it reads request headers, adds listing entries, ends a
 * listing and passes read data back. In the local plugin shown, Write and CloseWrite act on the
 * stream opened by OpenFileForWrite, and Read acts on the one opened by OpenFileForRead.
 */
using System;
using System.Collections;

namespace Tallanor.Plugin
{
    public interface IVirtualDirectory
    {
        String VDirName { get; }
        String ProviderId { get; }
        String SafeCardId { get; }

        String GetVDirConfigValue(String ConfigName);
        String GetSafeCardFieldValue(String ConfigName);
    }

    public interface IVirtualDirectoryMgr
    {
        GladResult RegitserVDirPluginFactory(String VDirName, IStoragePluginFactory Factory);
        GladResult UnregitserVDirPluginFactory(String VDirName, IStoragePluginFactory Factory);
        IStoragePluginFactory GetVDirPluginFactory(String VDirName);
        IVirtualDirectory GetVirtualDirectory(String VDirName);
    }

    public interface IStorageSessionCtx
    {
        byte[] VendorData { get; }
        byte[] ParentVendorData { get; }

        String GetRequestHdr(String name);

        /// <summary>
        /// The local plugin calls this once per entry, with size 0 for folders, then calls
        /// EndDirList once after the last entry.
        /// </summary>
        Boolean AddDirectoryItem(GladNodeInfo FInfo, UInt64 Size, byte[] VendorData);
        Boolean EndDirList();

        GladResult SendSimpleResponse(UInt32 StatusCode);
        GladResult SendResponse(UInt32 StatusCode, UInt32 TotalSize, byte[] Data, UInt32 DataSize, Boolean End);
        GladResult SendRawData(byte[] Data, UInt32 DataSize);
        /// <summary>
        /// When this does not succeed, the local plugin's Read stops and reports Fail.
        /// </summary>
        GladResult OnReadData(byte[] Data, UInt32 DataSize);
        void OnOperationComplete(GladResult gResult, byte[] OperationResult);
    }

    public interface IStoragePluginRequestHandler
    {
        GladResult BeginRequest();
        GladResult CreateDirectory(String Uri);
        GladResult ListDirectory(String Uri);
        GladResult RemoveDirectory(String Uri);
        GladResult DeleteFile(String Uri);
        GladResult Move(String Uri, String DstUri, Boolean Overwrite);
        GladResult OpenFileForWrite(String Uri, Boolean Overwrite, UInt64 Offset, UInt64 Length);
        GladResult Write(byte[] Data, UInt32 DataSize);
        GladResult CloseWrite();
        OpenReadResult OpenFileForRead(String Uri, UInt64 Offset, UInt64 Length);
        GladResult Read();
    }

    public interface IStoragePluginFactory
    {
        String ProviderId { get; }

        GladResult Initialize(ArrayList VDirs, IVirtualDirectoryMgr Mgr);
        void OnConfigChange(ArrayList VDirs);
        GladVDirStatus GetVDirStatus(String Uri);
        IStoragePluginRequestHandler CreateNewRequestHandler(IStorageSessionCtx Ctx);
    }

    public interface IStoragePluginModule
    {
        IStoragePluginFactory GetStoragePluginFactory();
    }
}
