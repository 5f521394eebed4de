/*
 * Tests the /system requests that set a user up and tear them down. Initialize and OnConfigChange
 * send configuration XML as the body, LoadPlugin sends a plugin file path, and each carries a
 * PluginLocation header. The tests then check which directories the user serves by listing them
 * through /spmgr.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GalviTro.Tests
{
    public class SystemAppTests : ProgramUserTest
    {
        public SystemAppTests()
        {
            // note.txt is the folder's only entry, so a served docs directory lists it first.
            File.WriteAllText(Path.Combine(m_Docs, "note.txt"), "hello");
        }

        Response Sys(String Method, byte[] Body, String PluginLocation)
        {
            return Send(Method, "/system", "PluginLocation: " + PluginLocation + "\r\n", Body);
        }

        Response List(String VDir)
        {
            return Send("LIST", "/spmgr/" + VDir);
        }

        [Fact]
        public void InitializeServesTheConfiguredDirectory()
        {
            // Several connections at once may be the first to initialize the user.
            byte[] config = RunningProgram.Config(RunningProgram.VDir("docs", m_Docs));
            Task<Response>[] inits = new Task<Response>[4];
            for (Int32 i = 0; i < inits.Length; i++)
                inits[i] = Task.Factory.StartNew(() => Sys("Initialize", config, RunningProgram.PluginLocation), TaskCreationOptions.LongRunning);
            foreach (Task<Response> init in inits)
                Assert.Equal(200, init.Result.Status);

            Response list = List("docs");
            Assert.Equal(200, list.Status);
            Assert.StartsWith("note.txt\t", list.Text);
        }

        [Fact]
        public void LoadPluginServesTheUsersDirectoriesAndRefusesWhatIsNoPlugin()
        {
            // A new empty folder holds no plugin: Initialize still succeeds, but docs gives 404
            // until LoadPlugin loads the local plugin from its path.
            Assert.Equal(200, Sys("Initialize", RunningProgram.Config(RunningProgram.VDir("docs", m_Docs)), RunningProgram.NewFolder()).Status);
            Assert.Equal(404, List("docs").Status);

            String plugin = Path.Combine(RunningProgram.PluginLocation, "LocalStoragePlugin.dll");
            Assert.Equal(200, Sys("LoadPlugin", Encoding.UTF8.GetBytes(plugin), "").Status);
            Assert.StartsWith("note.txt\t", List("docs").Text);

            String sdk = Path.Combine(RunningProgram.PluginLocation, "TallanorSDK.dll");
            // TallanorSDK.dll declares no class implementing IStoragePluginModule, and loading it
            // must give 500.
            Assert.Equal(500, Sys("LoadPlugin", Encoding.UTF8.GetBytes(sdk), "").Status);
        }

        [Fact]
        public void OnConfigChangeServesAnAddedDirectoryOrSetting()
        {
            String pics = RunningProgram.NewFolder();
            File.WriteAllText(Path.Combine(pics, "p.png"), "png");
            String more = RunningProgram.VDir("more", pics);
            // more first comes without its LocalPath element. The change then adds pics and gives
            // more its folder, after which both must list p.png, with docs still served.
            byte[] first = RunningProgram.Config(RunningProgram.VDir("docs", m_Docs), more.Replace("<LocalPath>" + pics + "</LocalPath>", ""));
            Assert.Equal(200, Sys("Initialize", first, RunningProgram.PluginLocation).Status);

            byte[] config = RunningProgram.Config(RunningProgram.VDir("docs", m_Docs), RunningProgram.VDir("pics", pics), more);
            Assert.Equal(200, Sys("OnConfigChange", config, RunningProgram.PluginLocation).Status);

            Assert.StartsWith("p.png\t", List("pics").Text);
            Assert.StartsWith("p.png\t", List("more").Text);
            Assert.StartsWith("note.txt\t", List("docs").Text);
        }

        [Fact]
        public void UninitializeUnloadsTheUserWhoCanStartAgain()
        {
            byte[] config = RunningProgram.Config(RunningProgram.VDir("docs", m_Docs));
            Assert.Equal(200, Sys("Initialize", config, RunningProgram.PluginLocation).Status);

            Assert.Equal(200, Sys("Uninitialize", null, "").Status);
            Assert.Equal(404, List("docs").Status);
            // A second Uninitialize of this user still gives 200, unlike the 403 for a user who
            // was never initialized.
            Assert.Equal(200, Sys("Uninitialize", null, "").Status);

            Assert.Equal(200, Sys("Initialize", config, RunningProgram.PluginLocation).Status);
            Assert.StartsWith("note.txt\t", List("docs").Text);
        }

        [Fact]
        public void MistakesAreRefused()
        {
            byte[] config = RunningProgram.Config(RunningProgram.VDir("docs", m_Docs));
            String location = "PluginLocation: " + RunningProgram.PluginLocation + "\r\n";

            // A request without a UserName header gets 403, and so does one with a user but no
            // PluginLocation header; a body that is not XML gets 500.
            Assert.Equal(403, RunningProgram.Send("Initialize", "/system", location, config).Status);
            Assert.Equal(403, Send("Initialize", "/system", "", config).Status);
            Assert.Equal(500, Sys("Initialize", Encoding.UTF8.GetBytes("not xml"), RunningProgram.PluginLocation).Status);
            Assert.Equal(403, RunningProgram.Send("Uninitialize", "/system", "UserName: nobody\r\n").Status);
        }
    }
}
