/*
 * Handles administrative requests whose HTTP method names the command: Initialize, Uninitialize,
 * OnConfigChange or LoadPlugin. The body is gathered chunk by chunk, and a command runs only once
 * its length equals the declared ContentLength. Commands find or create the GladUser named in the
 * UserName header through MiniWebSvr's static helpers, then load config XML or plugin assemblies
 * into it. They answer 200 on success, 403 when the user or a required header is missing, and 500
 * on failure.
 */
using System;
using System.Text;
using System.Xml;
using Tallanor.Plugin;
using System.Diagnostics;
using System.Runtime.Remoting;

namespace GalviTro.WebApps
{
    class WebAppSys : IGladWebApp
    {
        private IGladRequestContext m_Context;
        private string m_Uri;
        private int m_ReadDataSize;

        /// <summary>
        /// The body accumulates here; m_ReadDataSize counts the valid bytes and
        /// m_ReadDataBufferSize is the capacity.
        /// </summary>
        private byte[] m_ReadDataBuffer = new byte[8192];
        private int m_ReadDataBufferSize = 8192;

        public WebAppSys()
        {
            ;
        }

        public bool BeginRequest(IGladRequestContext Context)
        {
            m_Context = Context;
            m_Uri = Context.Uri;
            return true;
        }

        public bool ProcessRequest()
        {
            // Unknown methods, and known ones whose body is still incomplete, fall through and
            // return true without sending any response.
            if (m_Context.Method.Equals("Initialize", StringComparison.OrdinalIgnoreCase) && HasAllData() == true)
            {
                return Initialize();
            }
            else if (m_Context.Method.Equals("Uninitialize", StringComparison.OrdinalIgnoreCase) && HasAllData() == true)
            {
                return UnInitialize();
            }
            else if (m_Context.Method.Equals("OnConfigChange", StringComparison.OrdinalIgnoreCase) && HasAllData() == true)
            {
                return OnConfigChange();
            }
            else if (m_Context.Method.Equals("LoadPlugin", StringComparison.OrdinalIgnoreCase) && HasAllData() == true)
            {
                return LoadPlugin();
            }

            return true;
        }

        public bool OnRecvRequestData(byte[] Data, int DataSize)
        {
            // Grows to twice the old capacity plus the chunk. Example: with capacity 8192 holding
            // 6000 bytes, a 4000-byte chunk needs 10000, so the new buffer is 8192*2+4000 = 20384
            // bytes.
            if (DataSize + m_ReadDataSize > m_ReadDataBufferSize)
            {
                byte[] newbuf = new byte[m_ReadDataBufferSize * 2 + DataSize];
                Buffer.BlockCopy(m_ReadDataBuffer, 0, newbuf, 0, m_ReadDataSize);
                m_ReadDataBuffer = newbuf;
                m_ReadDataBufferSize = m_ReadDataBufferSize * 2 + DataSize;
            }

            Buffer.BlockCopy(Data, 0, m_ReadDataBuffer, m_ReadDataSize, DataSize);
            m_ReadDataSize += DataSize;

            // Runs the command as soon as the last declared byte arrives; once more data than
            // declared has arrived, the sizes never match again and nothing runs.
            if (HasAllData() == true)
            {
                return ProcessRequest();
            }
            return true;
        }

        public bool OnEndRecvingData()
        {
            return true;
        }

        public bool OnEndRequest()
        {
            return true;
        }

        private bool HasAllData()
        {
            // Exact match; a zero ContentLength counts as complete before any data arrives.
            return m_Context.ContentLength == (uint)m_ReadDataSize;
        }

        private bool LoadPlugin()
        {
            // The body is the full path of one plugin assembly, in UTF-8.
            string strPluginName = Encoding.UTF8.GetString(m_ReadDataBuffer, 0, m_ReadDataSize);
            string UserName = m_Context.GetRequestHdr("UserName");
            string PluginLocation = m_Context.GetRequestHdr("PluginLocation");

            Trace.WriteLine("PluginLocation = " + PluginLocation);
            if (UserName == null)
            {
                Trace.WriteLine("LoadPlugin: username is null");
                m_Context.SendResponse(403, 0, null, 0, true);
                return true;
            }

            // The password is null here and at creation, and GetUser matches because both
            // passwords are null.
            GladUser user = MiniWebSvr.GetUser(UserName, null);
            if (user == null)
            {
                // A missing user is created with the header's location, which may be null here
                // because only UserName is required.
                user = MiniWebSvr.InitUser(UserName, null, PluginLocation);
            }

            Trace.WriteLine("after get user");

            // 500 covers any load or config failure, since LoadVDirPlugin gives no detail.
            if (user.LoadVDirPlugin(strPluginName) == true)
                m_Context.SendResponse(200, 0, null, 0, true);
            else
                m_Context.SendResponse(500, 0, null, 0, true);

            Trace.WriteLine("load plugin done");

            return true;
        }

        private bool Initialize()
        {
            string UserName = m_Context.GetRequestHdr("UserName");
            string PluginLocation = m_Context.GetRequestHdr("PluginLocation");

            if (UserName == null || PluginLocation == null)
            {
                m_Context.SendResponse(403, 0, null, 0, true);
                return true;
            }

            //Right now we do not check whether the password is correct
            GladUser user = MiniWebSvr.InitUser(UserName, null, PluginLocation);

            // InitUser returns an existing user unchanged, so its original location and config
            // manager stay in use; the header's location is still used below to find DLLs.
            string strParsedConfig = Encoding.UTF8.GetString(m_ReadDataBuffer, 0, m_ReadDataSize);
            XmlDocument ConfigDocument = new XmlDocument();
            // With no resolver, DTDs and external entities in the posted XML are not fetched.
            ConfigDocument.XmlResolver = null;
            try
            {
                ConfigDocument.LoadXml(strParsedConfig);

                // The config is loaded before the plugins so that each plugin finds its entries
                // when its factory is initialised.
                user.VDirMgr.Initialize(ConfigDocument);

                // Its false result for an unreadable folder is ignored; only exceptions lead to
                // 500.
                user.LoadPluginsFromFileSystem(PluginLocation);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Initialize " + e.Message);
                m_Context.SendResponse(500, 0, null, 0, true);
                return true;
            }

            m_Context.SendResponse(200, 0, null, 0, true);

            return true;
        }

        private bool UnInitialize()
        {
            string UserName = m_Context.GetRequestHdr("UserName");
            if (UserName == null)
            {
                m_Context.SendResponse(403, 0, null, 0, true);
                return true;
            }

            GladUser user = MiniWebSvr.GetUser(UserName, null);
            if (user == null)
            {
                m_Context.SendResponse(403, 0, null, 0, true);
                return true;
            }

            // The user stays in the table with a fresh, empty domain, and a later Initialize
            // reuses it.
            user.Unload();

            m_Context.SendResponse(200, 0, null, 0, true);

            return true;
        }

        private bool OnConfigChange()
        {
            string UserName = m_Context.GetRequestHdr("UserName");
            string PluginLocation = m_Context.GetRequestHdr("PluginLocation");
            if (UserName == null)
            {
                m_Context.SendResponse(403, 0, null, 0, true);
                return true;
            }

            GladUser user = MiniWebSvr.GetUser(UserName, null);
            if (user == null)
            {
                // A user created here has a new domain and no plugins, so the new config reaches
                // no factory until plugins are loaded.
                user = MiniWebSvr.InitUser(UserName, null, PluginLocation);
                if (user == null)
                {
                    m_Context.SendResponse(403, 0, null, 0, true);
                    return true;
                }
            }

            string strParsedConfig = Encoding.UTF8.GetString(m_ReadDataBuffer, 0, m_ReadDataSize);
            XmlDocument configDocument = new XmlDocument();
            configDocument.XmlResolver = null;

            try
            {
                configDocument.LoadXml(strParsedConfig);
                // Only entries that are new or changed since the previous config are passed to
                // plugins.
                user.OnConfigChange(configDocument);
            }
            catch (Exception e)
            {
                Trace.WriteLine("OnConfigChange " + e.Message);
                m_Context.SendResponse(500, 0, null, 0, true);
                return true;
            }

            m_Context.SendResponse(200, 0, null, 0, true);
            return true;
        }
    }

    class WebAppSysFactory : IGladWebAppFactory
    {
        /// <summary>
        /// A new handler per call keeps each request's body buffer separate.
        /// </summary>
        public IGladWebApp CreateNewWebAppHandler()
        {
            return new WebAppSys();
        }
    }
}
