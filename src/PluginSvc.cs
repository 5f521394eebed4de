using System.ComponentModel;
using System.ServiceProcess;

namespace GalviTro
{
    // GalviTro
    // It has a HTTP  server that hosts different Plugin Operations.
    // network protocol through HTTP
    // The cloud plugin will host in it and then connect to Tallanor through network  

    /*
     * Installer
     * 
     * http://support.microsoft.com/kb/816169/en-us
     * http://msdn.microsoft.com/en-us/library/94f3x40y%28v=VS.80%29.aspx
     * 
     */
    public class PluginSvc : ServiceBase
    {
        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }

        public PluginSvc()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If Initialize returns false, OnStart returns without starting the listener and without
        /// reporting an error. No reference to the listener is kept.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            MiniWebSvr listener = new MiniWebSvr();

            if (listener.Initialize() == false)
                return;

            listener.Start();
        }

        protected override void OnStop()
        {
        }
    }
}
