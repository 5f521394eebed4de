/*
 * Starts the built program as a service process and waits until it accepts TCP connections. Sends
 * one raw HTTP request per connection and splits the reply into status, head and body. Builds the
 * configuration XML the tests send, and stops the process with SIGTERM, then a kill if needed.
 * ProgramUserTest ties these together: each test instance gets its own program, a unique user name
 * sent as the UserName header, and a fresh temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The program listens on the fixed port 10234: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalviTro.Tests
{
    public class Response
    {
        public Int32 Status;
        public String Head;
        public byte[] Body;

        public String Text
        {
            get { return Encoding.UTF8.GetString(Body); }
        }
    }

    // The built program started as the README does: mono-service --no-daemon with a lock file of its own.
    public sealed class RunningProgram : IDisposable
    {
        public static readonly String PluginLocation = Sibling(Path.Combine("stubs", "LocalStoragePlugin"));

        public readonly Process m_Process;
        /// <summary>
        /// A fresh lock file per start, deleted again in Dispose.
        /// </summary>
        readonly String m_LockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lock");

        static String Sibling(String Project)
        {
            // Swaps the test project's segment of the base directory for another project's, e.g.
            // .../tests/GalviTro.Tests/bin/Debug/ becomes .../stubs/LocalStoragePlugin/bin/Debug/,
            // so both must build into the same relative output folder.
            return AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "GalviTro.Tests"), Project);
        }

        public RunningProgram()
        {
            String program = Path.Combine(Sibling("src"), "GalviTro.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + m_LockFile + " " + program);
            start.UseShellExecute = false;
            m_Process = Process.Start(start);

            // Polls every 100 ms and gives up when the process has exited or after 300 failed
            // tries, about 30 seconds.
            for (Int32 tries = 0; IsListening() == false; tries++)
            {
                if (m_Process.HasExited || tries == 300)
                    throw new InvalidOperationException("The program did not start listening on 127.0.0.1:10234");
                Thread.Sleep(100);
            }
        }

        public static Boolean IsListening()
        {
            try
            {
                // A completed connect means the program is listening, and the connection is closed
                // at once; a refused connect throws SocketException, which gives false.
                using (new TcpClient("127.0.0.1", 10234))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Terminate()
        {
            // WaitForExit here waits for the kill command only; callers wait for the program
            // themselves.
            Process.Start("kill", "-TERM " + m_Process.Id).WaitForExit();
        }

        public void Dispose()
        {
            if (m_Process.HasExited == false)
            {
                Terminate();
                // Allows up to 10 s for a clean exit after SIGTERM, then forces a kill.
                if (m_Process.WaitForExit(10000) == false)
                    m_Process.Kill();
            }
            File.Delete(m_LockFile);
        }

        // Headers: "Name: value" lines, each ending in \r\n. The program closes the connection after each answer.
        public static Response Send(String Method, String Uri, String Headers, byte[] Body = null, String Version = "HTTP/1.1")
        {
            // A null body becomes empty, so Content-Length: 0 is still sent.
            Body = Body ?? new byte[0];
            using (TcpClient client = new TcpClient("127.0.0.1", 10234))
            {
                client.ReceiveTimeout = 30000;
                NetworkStream stream = client.GetStream();
                byte[] head = Encoding.UTF8.GetBytes(Method + " " + Uri + " " + Version + "\r\nHost: 127.0.0.1\r\n" + Headers
                    + "Content-Length: " + Body.Length + "\r\n\r\n");
                stream.Write(head, 0, head.Length);
                // The body comes in a later piece, as from a client that waits for "100 Continue".
                Thread.Sleep(Body.Length == 0 ? 0 : 200);
                stream.Write(Body, 0, Body.Length);

                MemoryStream answer = new MemoryStream();
                // Reads until the program closes the connection; the 30 s receive timeout makes a
                // stalled answer throw instead of hanging.
                stream.CopyTo(answer);
                byte[] data = answer.ToArray();
                // ASCII decoding keeps one character per byte, so this index is also the byte
                // offset of the blank line. The status is the second space-separated word, e.g.
                // 200 from "HTTP/1.1 200 OK", and the body starts 4 bytes after the index.
                Int32 end = Encoding.ASCII.GetString(data).IndexOf("\r\n\r\n");

                Response response = new Response();
                response.Head = Encoding.ASCII.GetString(data, 0, end);
                response.Status = Int32.Parse(response.Head.Split(' ')[1]);
                response.Body = new byte[data.Length - end - 4];
                Buffer.BlockCopy(data, end + 4, response.Body, 0, response.Body.Length);
                return response;
            }
        }

        public static String VDir(String Name, String Folder)
        {
            return "<VirtualDirectory><Display.Name>" + Name + "</Display.Name><NetPluginId>LocalStorage</NetPluginId>"
                + "<SafeCardId>" + Name + "</SafeCardId><LocalPath>" + Folder + "</LocalPath></VirtualDirectory>";
        }

        public static byte[] Config(params String[] VDirs)
        {
            return Encoding.UTF8.GetBytes("<Config><VirtualDirectories>" + String.Concat(VDirs) + "</VirtualDirectories></Config>");
        }

        public static String NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }
    }

    // A test with the program started, and a user name and a folder of its own.
    public abstract class ProgramUserTest : IDisposable
    {
        /// <summary>
        /// xunit makes a new instance for each test, so each test starts and disposes its own
        /// program.
        /// </summary>
        protected readonly RunningProgram m_Program = new RunningProgram();
        protected readonly String m_User = "user" + Guid.NewGuid().ToString("N");
        protected readonly String m_Docs = RunningProgram.NewFolder();

        public void Dispose()
        {
            m_Program.Dispose();
        }

        protected Response Send(String Method, String Uri, String Headers = "", byte[] Body = null)
        {
            return RunningProgram.Send(Method, Uri, "UserName: " + m_User + "\r\n" + Headers, Body);
        }
    }
}
