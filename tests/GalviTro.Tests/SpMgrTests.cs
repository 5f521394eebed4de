/*
 * Tests the /spmgr/<vdir>/<path> requests against the local plugin. Each test's constructor makes
 * a sub folder in its temporary folder and initializes its user with one directory, docs, served
 * from that folder. Each test then checks status codes, response bodies and the files on disk.
 */
using System;
using System.IO;
using Xunit;

namespace GalviTro.Tests
{
    public class SpMgrTests : ProgramUserTest
    {
        readonly String m_Sub;

        public SpMgrTests()
        {
            // Made before Initialize, so /spmgr/docs/sub exists from the start and is empty.
            m_Sub = Directory.CreateDirectory(Path.Combine(m_Docs, "sub")).FullName;
            try
            {
                Response init = Send("Initialize", "/system", "PluginLocation: " + RunningProgram.PluginLocation + "\r\n",
                    RunningProgram.Config(RunningProgram.VDir("docs", m_Docs)));
                Assert.Equal(200, init.Status);
            }
            catch
            {
                m_Program.Dispose(); // xunit calls no Dispose when the constructor fails
                throw;
            }
        }

        [Fact]
        public void MkcolMakesTheFolder()
        {
            Assert.Equal(200, Send("MKCOL", "/spmgr/docs/made").Status);
            Assert.True(Directory.Exists(Path.Combine(m_Docs, "made")));
        }

        [Fact]
        public void PutStoresTheWholeBody()
        {
            byte[] data = new byte[3000000];
            // A fixed seed makes the 3,000,000 bytes the same on every run.
            new Random(7).NextBytes(data);

            Assert.Equal(201, Send("PUT", "/spmgr/docs/sub/a.bin", "", data).Status);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_Sub, "a.bin")));

            // No body means Content-Length: 0, yet the file must still be created, with length 0.
            Assert.Equal(201, Send("PUT", "/spmgr/docs/sub/empty.bin").Status);
            Assert.Equal(0, new FileInfo(Path.Combine(m_Sub, "empty.bin")).Length);
        }

        [Fact]
        public void GetSendsTheFile()
        {
            byte[] data = new byte[200000];
            new Random(8).NextBytes(data);
            File.WriteAllBytes(Path.Combine(m_Sub, "a.bin"), data);

            Response get = Send("GET", "/spmgr/docs/sub/a.bin");
            Assert.Equal(200, get.Status);
            Assert.Contains("Content-Length: 200000", get.Head);
            Assert.Equal(data, get.Body);
        }

        [Fact]
        public void ListGivesALinePerEntryOrEmpty()
        {
            Assert.Equal("{empty}", Send("LIST", "/spmgr/docs/sub").Text);

            String file = Path.Combine(m_Sub, "a.bin");
            File.WriteAllBytes(file, new byte[3]);
            // Fields are tab-separated: name, attributes as an integer, field 3 the last write
            // time as a UTC file time, then size and two zeros; for this 3-byte file that is 3, 0,
            // 0. Field 2 goes unchecked.
            String[] fields = Send("LIST", "/spmgr/docs/sub").Text.Split('\t');
            Assert.Equal("a.bin", fields[0]);
            Assert.Equal(((Int32)File.GetAttributes(file)).ToString(), fields[1]);
            Assert.Equal(File.GetLastWriteTimeUtc(file).ToFileTimeUtc().ToString(), fields[3]);
            Assert.Equal(new[] { "3", "0", "0" }, new[] { fields[4], fields[5], fields[6] });
        }

        [Fact]
        public void MoveMovesTheFileAndNeedsDstUri()
        {
            File.WriteAllText(Path.Combine(m_Sub, "a.bin"), "a");

            // DstUri names the target as /<vdir>/<path>, without the /spmgr prefix of the request
            // URI.
            Assert.Equal(200, Send("MOVE", "/spmgr/docs/sub/a.bin", "DstUri: /docs/sub/b.bin\r\nOverwrite: True\r\n").Status);
            Assert.False(File.Exists(Path.Combine(m_Sub, "a.bin")));
            Assert.Equal("a", File.ReadAllText(Path.Combine(m_Sub, "b.bin")));

            // Without DstUri the move fails with 500.
            Assert.Equal(500, Send("MOVE", "/spmgr/docs/sub/b.bin", "Overwrite: True\r\n").Status);

            // DstUri and Overwrite may come in the query, each part encoded on its own.
            Assert.Equal(200, Send("MOVE", "/spmgr/docs/sub/b.bin?DstUri=%2Fdocs%2Fsub%2Fc%26d%253F.bin&Overwrite=True").Status);
            // Each query part is decoded once: %26 gives & and %253F gives %3F, not ?.
            Assert.Equal("a", File.ReadAllText(Path.Combine(m_Sub, "c&d%3F.bin")));
        }

        [Fact]
        public void DeleteFileRemovesItThenFails()
        {
            File.WriteAllText(Path.Combine(m_Sub, "a.bin"), "a");

            Response first = Send("DELETEFILE", "/spmgr/docs/sub/a.bin");
            Assert.Equal(200, first.Status);
            Assert.Empty(first.Body);
            Assert.False(File.Exists(Path.Combine(m_Sub, "a.bin")));

            Response again = Send("DELETEFILE", "/spmgr/docs/sub/a.bin");
            // A plugin failure here still comes back as status 200, with the result name, Fail, as
            // the body.
            Assert.Equal(200, again.Status);
            Assert.Equal("Fail", again.Text);
        }

        [Fact]
        public void RemoveDirRemovesTheEmptyFolder()
        {
            Assert.Equal(200, Send("REMOVEDIR", "/spmgr/docs/sub").Status);
            Assert.False(Directory.Exists(m_Sub));
        }

        [Fact]
        public void GetVDirStatusIsReadyOrNotFound()
        {
            // Ready is answered as 420, and NotFound, here for a directory not in the config, as
            // 421.
            Assert.Equal(420, Send("GetVDirStatus", "/spmgr/docs").Status);
            Assert.Equal(421, Send("GetVDirStatus", "/spmgr/nobodys").Status);
        }

        [Fact]
        public void UnknownVDirIsNotFound()
        {
            Assert.Equal(404, Send("LIST", "/spmgr/nobodys").Status);
        }
    }
}
