// Stand-in for a cloud storage plugin: the real plugins keep a virtual directory's files in a
// cloud store, which can't be had here. This one keeps them in the local folder named by the
// directory's <LocalPath> setting. Its build folder (the plugin beside TallanorSDK.dll) is a PluginLocation.
using System;
using System.Collections;
using System.IO;

namespace Tallanor.Plugin
{
    public class StoragePluginModule : MarshalByRefObject, IStoragePluginModule
    {
        public IStoragePluginFactory GetStoragePluginFactory()
        {
            return new LocalStorageFactory();
        }
    }

    public class LocalStorageFactory : MarshalByRefObject, IStoragePluginFactory
    {
        // Virtual directory name (lower case) -> local folder; plain values, no proxies kept.
        Hashtable m_Folders = new Hashtable();

        // The program holds the factory for as long as the user lives.
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        public String ProviderId
        {
            get { return "LocalStorage"; }
        }

        public GladResult Initialize(ArrayList VDirs, IVirtualDirectoryMgr Mgr)
        {
            OnConfigChange(VDirs);
            return GladResult.Success;
        }

        public void OnConfigChange(ArrayList VDirs)
        {
            foreach (IVirtualDirectory vdir in VDirs)
                m_Folders[vdir.VDirName.ToLower()] = vdir.GetVDirConfigValue("LocalPath");
        }

        // Uri is /<vdir>/<path>; null for a directory this factory doesn't serve.
        public String GetLocalPath(String Uri)
        {
            String[] parts = Uri.Split(new char[] { '/' }, 3);
            String folder = (String)m_Folders[parts[1].ToLower()];
            if (folder == null || parts.Length < 3)
                return folder;

            return Path.Combine(folder, parts[2]);
        }

        public GladVDirStatus GetVDirStatus(String Uri)
        {
            String folder = (String)m_Folders[Uri.Split('/')[1].ToLower()];
            if (folder != null && Directory.Exists(folder))
                return GladVDirStatus.Ready;

            return GladVDirStatus.NotFound;
        }

        public IStoragePluginRequestHandler CreateNewRequestHandler(IStorageSessionCtx Ctx)
        {
            return new LocalStorageRequestHandler(this, Ctx);
        }
    }

    public class LocalStorageRequestHandler : MarshalByRefObject, IStoragePluginRequestHandler
    {
        LocalStorageFactory m_Factory;
        IStorageSessionCtx m_Ctx;
        FileStream m_File;

        public LocalStorageRequestHandler(LocalStorageFactory Factory, IStorageSessionCtx Ctx)
        {
            m_Factory = Factory;
            m_Ctx = Ctx;
        }

        private static GladResult Run(Action Operation)
        {
            try
            {
                Operation();
                return GladResult.Success;
            }
            catch (Exception)
            {
                return GladResult.Fail;
            }
        }

        public GladResult BeginRequest()
        {
            return GladResult.Success;
        }

        public GladResult CreateDirectory(String Uri)
        {
            return Run(() => Directory.CreateDirectory(m_Factory.GetLocalPath(Uri)));
        }

        public GladResult ListDirectory(String Uri)
        {
            return Run(() =>
            {
                foreach (FileSystemInfo entry in new DirectoryInfo(m_Factory.GetLocalPath(Uri)).GetFileSystemInfos())
                {
                    GladNodeInfo node = new GladNodeInfo();
                    node.Name = entry.Name;
                    node.Attributes = entry.Attributes;
                    node.CreationTimeUtc = entry.CreationTimeUtc;
                    node.LastWriteTimeUtc = entry.LastWriteTimeUtc;

                    FileInfo file = entry as FileInfo;
                    m_Ctx.AddDirectoryItem(node, file == null ? 0 : (UInt64)file.Length, null);
                }
                m_Ctx.EndDirList();
            });
        }

        public GladResult RemoveDirectory(String Uri)
        {
            return Run(() => Directory.Delete(m_Factory.GetLocalPath(Uri)));
        }

        public GladResult DeleteFile(String Uri)
        {
            String path = m_Factory.GetLocalPath(Uri);
            if (File.Exists(path) == false)
                return GladResult.Fail;

            return Run(() => File.Delete(path));
        }

        public GladResult Move(String Uri, String DstUri, Boolean Overwrite)
        {
            return Run(() =>
            {
                String src = m_Factory.GetLocalPath(Uri);
                String dst = m_Factory.GetLocalPath(DstUri);
                if (Overwrite && File.Exists(src))
                    File.Delete(dst);
                File.Move(src, dst);
            });
        }

        public GladResult OpenFileForWrite(String Uri, Boolean Overwrite, UInt64 Offset, UInt64 Length)
        {
            return Run(() =>
            {
                m_File = new FileStream(m_Factory.GetLocalPath(Uri), Overwrite ? FileMode.Create : FileMode.CreateNew);
                // The program sends no data and no CloseWrite for an empty file.
                if (Length == 0)
                    m_File.Close();
            });
        }

        public GladResult Write(byte[] Data, UInt32 DataSize)
        {
            return Run(() => m_File.Write(Data, 0, (Int32)DataSize));
        }

        public GladResult CloseWrite()
        {
            return Run(() => m_File.Close());
        }

        public OpenReadResult OpenFileForRead(String Uri, UInt64 Offset, UInt64 Length)
        {
            OpenReadResult result = new OpenReadResult();
            result.m_Result = Run(() => m_File = File.OpenRead(m_Factory.GetLocalPath(Uri)));
            if (result.m_Result.Succeeded)
                result.m_Size = (UInt64)m_File.Length;

            return result;
        }

        public GladResult Read()
        {
            return Run(() =>
            {
                byte[] buffer = new byte[64 * 1024];
                Int32 count;
                using (m_File)
                {
                    while ((count = m_File.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (m_Ctx.OnReadData(buffer, (UInt32)count).Succeeded == false)
                            throw new IOException("The response can't be sent");
                    }
                }
            });
        }
    }
}
