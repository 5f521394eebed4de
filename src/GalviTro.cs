/*
 * Runs a loopback TCP service that gives each connection its own request handler and keeps plugin
 * state for each user. A static GladUserManager maps user names to GladUser objects under a
 * reader/writer lock. Each GladUser owns an AppDomain into which storage plugin assemblies are
 * loaded, a cache of their factories, and a GladVDirMgr. The manager parses virtual directory
 * entries from a config XML document and matches them to factories by provider id. It records
 * which factory serves each directory name and passes the matching entries to that factory. A
 * config must be loaded before the plugins, or a plugin finds no entries when it is initialised.
 */
using System;
using System.Collections;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Threading;
using System.IO;
using System.Xml;
using Tallanor.Plugin;
using System.Diagnostics;
using GalviTro.WebApps;
namespace GalviTro
{
    internal class GladUser
    {
        private string m_PluginLocation;
        private string m_UserName;
        private string m_Pwd;
        /// <summary>
        /// Plugin assemblies are instantiated inside this domain; Unload discards the domain with
        /// everything loaded into it and replaces it.
        /// </summary>
        private AppDomain m_AppDomain;

        /// <summary>
        /// Factories keyed by lowercased assembly path, so the same file loaded again under
        /// different casing reuses the cached factory instead of creating a second instance.
        /// </summary>
        private Hashtable m_PluginList = new Hashtable(50);
        /// <summary>
        /// The same factories in load order; OnConfigChange walks this list, so this list and
        /// m_PluginList must be added to and cleared together.
        /// </summary>
        private ArrayList m_PluginArray = new ArrayList();

        private GladVDirMgr m_VDirManager = new GladVDirMgr();
        public GladVDirMgr VDirMgr
        {
            get
            {
                return m_VDirManager;
            }
        }

        public string UserName
        {
            get
            {
                return m_UserName;
            }
        }

        public GladUser(string UserName, string Password, string Location)
        {
            m_UserName = UserName;
            m_Pwd = Password;
            m_PluginLocation = Location;
            // The domain is named after the user and exists from construction, so plugins can be
            // loaded before any config is read.
            m_AppDomain = AppDomain.CreateDomain(UserName);
        }

        public bool CheckPassword(string Password)
        {
            // Ordinal comparison; two null strings compare equal, so a user created with a null
            // password matches a lookup with a null password, as the web app's calls do.
            return String.Equals(m_Pwd, Password);
        }

        /// <summary>
        /// Loads each *.dll directly in the folder (GetFiles does not recurse) except the SDK
        /// assembly. Returns false only if the folder cannot be enumerated; a plugin that fails to
        /// load is skipped and does not change the result.
        /// </summary>
        public bool LoadPluginsFromFileSystem(string PluginLocation)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(PluginLocation);
                System.IO.FileSystemInfo[] fileInPath = di.GetFiles("*.dll");
                foreach (System.IO.FileSystemInfo fsi in fileInPath)
                {
                    //Not allow to load the provider Assembly to avoid duplicating loading
                    if (fsi.Name.Equals("TallanorSDK.dll", StringComparison.OrdinalIgnoreCase))
                        continue;

                    LoadVDirPlugin(fsi.FullName);
                }

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        //PluginAssemblyName is fullname
        public bool LoadVDirPlugin(string PluginAssemblyName)
        {
            try
            {

                // A cache hit skips creation but still falls through to
                // ConfigVDirForPluginFactory, so loading the same path again re-runs the factory's
                // Initialize with the current config entries.
                IStoragePluginFactory StoragePluginFactory = (IStoragePluginFactory)m_PluginList[PluginAssemblyName.ToLower()];
                if (StoragePluginFactory == null)
                {
                    // The assembly must contain a type with this exact name. CreateInstanceFrom
                    // builds it in the user's domain and Unwrap returns a proxy; if that proxy
                    // does not implement IStoragePluginModule, the cast throws and the method
                    // returns false.
                    IStoragePluginModule StoragePluginModule = (IStoragePluginModule)m_AppDomain.CreateInstanceFrom(PluginAssemblyName, "Tallanor.Plugin.StoragePluginModule").Unwrap();
                    StoragePluginFactory = StoragePluginModule.GetStoragePluginFactory();

                    // The factory is cached only after it was obtained, so a failed load leaves
                    // nothing behind and can be retried.
                    m_PluginList.Add(PluginAssemblyName.ToLower(), StoragePluginFactory);
                    m_PluginArray.Add(StoragePluginFactory);
                }

                GladResult result = m_VDirManager.ConfigVDirForPluginFactory(StoragePluginFactory);
                // Any exception, from loading or from the factory's Initialize, becomes false with
                // no detail recorded.
                return result.Succeeded == true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public bool OnConfigChange(XmlDocument ConfigDocument)
        {
            // Passes the factory list so that each loaded plugin is told about new or changed
            // entries.
            return m_VDirManager.OnConfigChange(ConfigDocument, m_PluginArray);
        }

        public void Unload()
        {
            // Unloading the domain discards the plugin instances, so the cached factories can no
            // longer be used; that is why both caches are cleared below.
            AppDomain.Unload(m_AppDomain);

            // The user stays known: leave it ready for a later Initialize.
            m_AppDomain = AppDomain.CreateDomain(m_UserName);
            m_PluginList.Clear();
            m_PluginArray.Clear();
            // A fresh manager also drops the loaded config and the directory-to-factory map, so a
            // config must be sent again before plugins can be matched.
            m_VDirManager = new GladVDirMgr();
        }
    }

    /// <summary>
    /// Derives from MarshalByRefObject because it is handed to plugin factories living in another
    /// AppDomain; they receive a proxy and call back into this object across the domain boundary.
    /// </summary>
    class GladVDirMgr : MarshalByRefObject, IVirtualDirectoryMgr
    {
        /// <summary>
        /// Maps a lowercased directory name to the factory that serves it.
        /// </summary>
        private Hashtable m_VDirList = new Hashtable(50);
        /// <summary>
        /// Entries of the latest parsed config; null until the first LoadConfigDoc.
        /// </summary>
        private ArrayList m_VDirCfgList;
        /// <summary>
        /// Starts at 1 and is bumped before each parse, so the first config stamps its entries with
        /// 2. Entries stamped with the current number are the ones treated as new or changed.
        /// </summary>
        private uint m_VersionNo = 1;

        public GladResult Initialize(XmlDocument ConfigDocument)
        {
            // Parses without notifying any plugin; each factory gets its entries later, when it is
            // loaded through ConfigVDirForPluginFactory.
            LoadConfigDoc(ConfigDocument);

            return GladResult.Success;
        }

        /// <summary>
        /// Compares against the previous config list, because LoadConfigDoc calls this before
        /// replacing m_VDirCfgList; on the first load there is no list, so every entry counts as
        /// new.
        /// </summary>
        private bool HasDupVDir(VirtualDirectory VDir)
        {
            if (m_VDirCfgList == null)
                return false;
            foreach (VirtualDirectory vdItem in m_VDirCfgList)
            {
                if (vdItem.SameAs(VDir) == true)
                    return true;
            }
            return false;
        }

        public void LoadConfigDoc(XmlDocument ConfigDocument)
        {
            XmlElement root = ConfigDocument.DocumentElement;
            // Absolute XPath, so the document root must be Config whatever element this is called
            // on.
            XmlNodeList xmlNodeVirtualDirectories = root.SelectNodes("/Config/VirtualDirectories/VirtualDirectory");

            ArrayList newVDirCfgList = null;

            // Example: after two loads the counter is 3. An entry equal to one in the second
            // config is left unstamped, while a new or differing entry gets 3.
            m_VersionNo++;

            newVDirCfgList = new ArrayList();

            foreach (XmlNode node in xmlNodeVirtualDirectories)
            {
                VirtualDirectory vdirectory = new VirtualDirectory();

                foreach (XmlNode innerNode in node.ChildNodes)
                {
                    // Element names are matched case-sensitively; any name not listed here is
                    // stored as a generic key/value config setting.
                    if (innerNode.Name.Equals("Display.Name"))
                    {
                        vdirectory.VDirName = innerNode.InnerText;
                    }
                    else if (innerNode.Name.Equals("NetPluginId"))
                    {
                        vdirectory.ProviderId = innerNode.InnerText;
                    }
                    else if (innerNode.Name.Equals("SafeCardId"))
                    {
                        vdirectory.SafeCardId = innerNode.InnerText;
                    }
                    else if (innerNode.Name.Equals("SafeCard"))
                    {
                        // Each child of SafeCard is one field record holding a FieldId and a
                        // base64 FieldData.
                        foreach (XmlNode SafeCardNode in innerNode.ChildNodes)
                        {
                            string SafeCardFieldId = null;
                            string SafeCardFieldValue = null;

                            foreach (XmlNode safeCardFieldNode in SafeCardNode.ChildNodes)
                            {
                                if (safeCardFieldNode.Name.Equals("FieldId"))
                                {
                                    SafeCardFieldId = safeCardFieldNode.InnerText;
                                }
                                else if (safeCardFieldNode.Name.Equals("FieldData"))
                                {
                                    // The text is base64-decoded to bytes and then read as UTF-8,
                                    // and one trailing NUL character is dropped, so decoded bytes
                                    // 'a','b',0 yield the two-character string ab. Invalid base64
                                    // throws and aborts the whole parse.
                                    char[] chars = Encoding.UTF8.GetChars(Convert.FromBase64String(safeCardFieldNode.InnerText));
                                    if (chars.Length > 0 && chars[chars.Length - 1] == (char)0)
                                        SafeCardFieldValue = new string(chars, 0, chars.Length - 1);
                                    else
                                        SafeCardFieldValue = new string(chars);
                                }

                                // The field is stored as soon as both parts are seen, in either
                                // order. The break means later children of the same record are
                                // ignored, and a record missing either part stores nothing.
                                if (SafeCardFieldValue != null && SafeCardFieldId!=null)
                                {
                                    vdirectory.SetSafeCardFieldValue(SafeCardFieldId, SafeCardFieldValue);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        vdirectory.SetVDirConfigValue(innerNode.Name, innerNode.InnerText);
                    }
                }

                // An unchanged entry keeps whatever Version it was built with, so OnConfigChange
                // does not resend it to its plugin.
                if (HasDupVDir(vdirectory) == false)
                    vdirectory.Version = m_VersionNo;

                // Every entry is kept, stamped or not, so GetVirtualDirectory and
                // ConfigVDirForPluginFactory see all of them.
                newVDirCfgList.Add(vdirectory);
            }

            // Replaced in one assignment after the full parse, so an exception midway leaves the
            // previous list in place.
            m_VDirCfgList = newVDirCfgList;
        }

        public GladResult RegitserVDirPluginFactory(string VDirName, IStoragePluginFactory Factory)
        {
            try
            {
                // Indexer assignment overwrites, so the last factory registered for a name wins;
                // names differing only by case share one slot.
                m_VDirList[VDirName.ToLower()] = Factory;
            }
            catch (System.Exception e)
            {
                // Failures such as a null name are only traced, and the caller still gets Success.
                System.Diagnostics.Trace.WriteLine("RegisterVDirPluginFactory " + e.Message);
            }
            return GladResult.Success;
        }

        public GladResult UnregitserVDirPluginFactory(string VDirName, IStoragePluginFactory Factory)
        {
            // Removes by name only; the Factory argument is not compared.
            m_VDirList.Remove(VDirName.ToLower());
            return GladResult.Success;
        }

        public IStoragePluginFactory GetVDirPluginFactory(string VDirName)
        {
            // Returns null for an unknown name; a null name throws.
            return (IStoragePluginFactory)m_VDirList[VDirName.ToLower()];
        }

        public IVirtualDirectory GetVirtualDirectory(string VDirName)
        {
            // Linear, case-insensitive scan that returns the first match; m_VDirCfgList must
            // already be loaded.
            foreach (VirtualDirectory vdInstance in m_VDirCfgList)
            {
                if (vdInstance.VDirName.Equals(VDirName, StringComparison.OrdinalIgnoreCase) == true)
                    return vdInstance;
            }
            return null;
        }

        /// <summary>
        /// Reparses the config. Then, for each loaded factory, it gathers the stamped entries whose
        /// ProviderId matches case-insensitively, registers their directory names and hands the
        /// list to the factory. Factories with no new or changed entries are not called, and
        /// exceptions from parsing or from a plugin reach the caller.
        /// </summary>
        public bool OnConfigChange(XmlDocument ConfigDocument, ArrayList PluginArray)
        {
            LoadConfigDoc(ConfigDocument);

            foreach (IStoragePluginFactory pluginFactory in PluginArray)
            {
                ArrayList vdirList = new ArrayList();
                foreach (VirtualDirectory vdInstance in m_VDirCfgList)
                {
                    if (vdInstance.Version == m_VersionNo)
                    {
                        if (vdInstance.ProviderId.Equals(pluginFactory.ProviderId, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            vdirList.Add(vdInstance);
                            RegitserVDirPluginFactory(vdInstance.VDirName, pluginFactory);
                        }
                    }
                }

                if (vdirList.Count == 0)
                    continue;

                pluginFactory.OnConfigChange(vdirList);
            }

            return true;
        }

        /// <summary>
        /// Unlike OnConfigChange, this ignores versions and passes all matching entries. The
        /// factory's Initialize runs even with an empty list and receives this manager, so it can
        /// look up directories and factories later; the plugin's result is returned as is.
        /// </summary>
        public GladResult ConfigVDirForPluginFactory(IStoragePluginFactory PluginFactory)
        {
            ArrayList vdirList = new ArrayList();

            if (m_VDirCfgList != null)
            {
                foreach (IVirtualDirectory vdInstance in m_VDirCfgList)
                {
                    if (vdInstance.ProviderId.Equals(PluginFactory.ProviderId, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        vdirList.Add(vdInstance);
                        RegitserVDirPluginFactory(vdInstance.VDirName, PluginFactory);
                    }
                }
            }

            GladResult result = PluginFactory.Initialize(vdirList, this);
            return result;
        }
    }

    #region MiniWebSvr
    /// <summary>
    /// Owns the listener and the table of apps keyed by lowercased name; the user manager is
    /// reached through static members shared by all instances.
    /// </summary>
    class MiniWebSvr
    {
        private Hashtable m_AppSet = new Hashtable(20);
        //TcpListener
        private TcpListener m_Listener;
        //Currently we use a singleton
        private static ReaderWriterLock m_Lock = new ReaderWriterLock();
        /// <summary>
        /// Static, so every MiniWebSvr instance and every request thread share one user table.
        /// </summary>
        private static GladUserManager m_UserManager = new GladUserManager();

        public static GladUser GetUser(string UserName, string pwd)
        {
            return m_UserManager.GetUser(UserName, pwd);
        }

        public static GladUser InitUser(string UserName, string pwd, string Location)
        {
            return m_UserManager.InitializeUser(UserName, pwd, Location);
        }

        public MiniWebSvr()
        {
            ;
        }

        public bool Initialize()
        {
            // Resolving a literal address returns that same address, so the listener binds to
            // loopback only.
            IPAddress ipAddr = Dns.GetHostAddresses("127.0.0.1")[0];

            bool InitializeResult = false;
            try
            {
                // Fixed port 10234; constructing the listener does not bind it yet, Start does.
                m_Listener = new TcpListener(ipAddr, 10234);

                // Request handlers look apps up by these names. Hashtable.Add throws on a
                // duplicate, so a second Initialize lands in the catch and returns false.
                RegisterWebApp(@"system", new WebAppSysFactory());
                RegisterWebApp(@"spmgr", new WebAppSpMgrFactory());

                InitializeResult = true;
            }
            catch (Exception e)
            {
                ;
            }

            return InitializeResult;
        }

        /// <summary>
        /// Blocking accept loop, run on the background thread from Start; each connection gets its
        /// own thread running ParseIncomingData. Accept errors are traced and the loop continues.
        /// </summary>
        public void ListenFunc()
        {
            while (true)
            {
                try
                {
                    TcpClient client = m_Listener.AcceptTcpClient();
                    GladRequestHandler requestHandler = new GladRequestHandler(client, this);
                    ThreadStart newthread = new ThreadStart(requestHandler.ParseIncomingData);
                    // Handler threads are foreground by default, unlike the listener thread, so a
                    // request in progress keeps the process alive.
                    new Thread(newthread).Start();
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine("ListenFunc " + e.Message);
                }
            }
        }

        public bool Start()
        {
            try
            {
                // Initialize must have succeeded first; only socket errors, such as a port already
                // in use, are caught here.
                m_Listener.Start();
            }
            catch (SocketException)
            {
                return false;
            }

            ThreadStart newthread = new ThreadStart(ListenFunc);
            // Background, so the accept loop alone does not keep the process running.
            new Thread(newthread) { IsBackground = true }.Start();

            return true;
        }

        /// <summary>
        /// Asynchronous accept callback whose AsyncState must be the MiniWebSvr. The next accept is
        /// queued before the new client is handled so that connections keep being accepted; socket
        /// errors and a disposed listener end the chain silently.
        /// </summary>
        public static void OnAcceptNewConnection(IAsyncResult ar)
        {
            try
            {
                MiniWebSvr svrInstance = (MiniWebSvr)ar.AsyncState;
                TcpClient client = svrInstance.m_Listener.EndAcceptTcpClient(ar);

                svrInstance.m_Listener.BeginAcceptTcpClient(new AsyncCallback(OnAcceptNewConnection), svrInstance);

                GladRequestHandler requestHandler = new GladRequestHandler(client, svrInstance);
                ThreadStart newthread = new ThreadStart(requestHandler.ParseIncomingData);
                new Thread(newthread).Start();
            }
            catch (SocketException)
            {
                ;
            }
            catch (System.ObjectDisposedException)
            {
                ;
            }
        }

        public void RegisterWebApp(string AppName, IGladWebAppFactory App)
        {
            // Names are lowercased both here and on lookup, so app lookups are case-insensitive.
            m_AppSet.Add(AppName.ToLower(), App);
        }

        public IGladWebAppFactory GetHandlingApplication(string AppName)
        {
            // Returns null for an unknown app.
            return (IGladWebAppFactory)m_AppSet[AppName.ToLower()];
        }
    }
    #endregion

    #region GladUserManager
    class GladUserManager
    {
        /// <summary>
        /// Keyed by the exact user name, case-sensitively, unlike the lowercased keys elsewhere.
        /// </summary>
        private Hashtable m_Users = new Hashtable(50);
        private static ReaderWriterLock m_Lock = new ReaderWriterLock();

        /// <summary>
        /// Returns an existing user unchanged, ignoring the given password and location, and
        /// otherwise creates one; the common case needs only the reader lock.
        /// </summary>
        public GladUser InitializeUser(string UserName, string Password, string PluginLocation)
        {
            GladUser user = null;
            m_Lock.AcquireReaderLock(Timeout.Infinite);
            {
                user = (GladUser)m_Users[UserName];
                if (user == null)
                {
                    m_Lock.UpgradeToWriterLock(Timeout.Infinite);
                    // The upgrade lets another thread add the user first.
                    user = (GladUser)m_Users[UserName];
                    if (user == null)
                    {
                        user = new GladUser(UserName, Password, PluginLocation);
                        m_Users.Add(UserName, user);
                    }
                    m_Lock.ReleaseWriterLock();
                }
                else m_Lock.ReleaseReaderLock();
            }
            return user;
        }

        public GladUser GetUser(string UserName, string Password)
        {
            GladUser user = null;
            m_Lock.AcquireReaderLock(Timeout.Infinite);
            {
                user = (GladUser)m_Users[UserName];
                // A wrong password yields null, the same as an unknown user, so callers cannot
                // tell the two apart.
                if (user != null && user.CheckPassword(Password) == false)
                    user = null;
            }
            m_Lock.ReleaseReaderLock();

            return user;
        }
    }
    #endregion
    #region program
    static class Program
    {
        static void Main()
        {
            // When started by the service control manager, it runs as a Windows service and
            // returns when that stops.
            if (Environment.UserInteractive == false)
            {
                ServiceBase.Run(new PluginSvc());
                return;
            }

            EventWaitHandle termination = new ManualResetEvent(false);

            MiniWebSvr svr = new MiniWebSvr();

            if (svr.Initialize() == false)
                return;

            svr.Start();
            // termination is local and nothing signals it, so the main thread waits indefinitely
            // while the listener thread serves requests.
            termination.WaitOne(Timeout.Infinite, false);
        }
    }
    #endregion

    #region GladWeb App Interface
    /// <summary>
    /// What a web app sees of one request: method, URI, headers and declared body length, plus the
    /// calls that send the response.
    /// </summary>
    interface IGladRequestContext
    {
        string Method { get; }
        string Uri { get; }

        uint ContentLength { get; }

        string GetRequestHdr(string name);
        bool RecvFullRequest { get; }
        uint RespContentLength { set; }

        void AddRespHdr(string name, string value);
        void AbortRequest();
        void EndRequest();

        GladResult SendResponseData(byte[] Data, uint DataSize);
        GladResult SendResponse(uint StatusCode, uint TotalSize, byte[] Data, uint DataSize, bool End);
    }

    /// <summary>
    /// Per-request handler made by a factory. In WebAppSys, BeginRequest keeps the context,
    /// OnRecvRequestData buffers body chunks, and ProcessRequest acts once the body is complete.
    /// </summary>
    interface IGladWebApp
    {
        bool BeginRequest(IGladRequestContext Context);
        bool ProcessRequest();
        bool OnRecvRequestData(byte[] Data, int DataSize);
        bool OnEndRecvingData();
        bool OnEndRequest();
    }

    interface IGladWebAppFactory
    {
        IGladWebApp CreateNewWebAppHandler();
    }

    #endregion

    #region Mini
    /// <summary>
    /// A command code with its input bytes and size, plus setters through which the result is
    /// handed back.
    /// </summary>
    interface PlugCmd
    {
        uint Cmd { get; }
        byte[] CmdData { get; }

        uint CmdDataSize { get; }

        byte[] ResultData { set; }
        uint ResultDataSize { set; }
    }
    #endregion
}
