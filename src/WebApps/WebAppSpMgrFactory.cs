/*
 * Creates a fresh WebAppSpMgr for each request and resolves the storage plugin factory for it. The
 * virtual directory is the first segment of the request's Uri, and the user comes from the
 * UserName field, looked up through MiniWebSvr.GetUser. A missing name or an unknown user yields
 * null, which WebAppSpMgr treats as having no plugin.
 */
using System;
using Tallanor.Plugin;

namespace GalviTro.WebApps
{
    class WebAppSpMgrFactory : IGladWebAppFactory
    {
        public WebAppSpMgrFactory()
        {
        }

        public IGladWebApp CreateNewWebAppHandler()
        {
            return new WebAppSpMgr(this);
        }

        public IStoragePluginFactory GetStoragePluginFactory(IGladRequestContext Context)
        {
            String vdirName = GetVDirNameFromUri(Context.Uri);
            String username = Context.GetRequestHdr("UserName");
            if (username == null || vdirName == null)
                return null;

            GladUser user = MiniWebSvr.GetUser(username, null);
            if (user == null)
                return null;

            return user.VDirMgr.GetVDirPluginFactory(vdirName);

        }

        public IStoragePluginRequestHandler GetStoragePlugin(IGladRequestContext Context, IStorageSessionCtx Ctx)
        {
            IStoragePluginFactory StorageP = GetStoragePluginFactory(Context);

            if (StorageP == null)
                return null;

            return StorageP.CreateNewRequestHandler(Ctx);
        }

        /// <summary>
        /// Context.Uri already has the application segment removed, so for "/docs/a b.txt" this
        /// returns "docs".
        /// </summary>
        private String GetVDirNameFromUri(String Uri)
        {
            // It starts with "/", make the parse simple
            String UriTemp = Uri.Substring(1);
            char[] separator = {'/'};
            String[] Links = UriTemp.Split(separator);
            if(Links.Length < 1)
                return null;

            return Links[0];
        }
    }
}
