/*
 * Checks that the running program refuses an unknown user with 403 over HTTP/1.1 and HTTP/1.0, and
 * that after SIGTERM it exits within ten seconds and stops listening.
 */
using Xunit;

namespace GalviTro.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartedServiceAnswersAndEndsOnSigterm()
        {
            using (RunningProgram program = new RunningProgram())
            {
                Assert.Equal(403, RunningProgram.Send("Uninitialize", "/system", "UserName: nobody\r\n").Status);
                Assert.Equal(403, RunningProgram.Send("Uninitialize", "/system", "UserName: nobody\r\n", null, "HTTP/1.0").Status);

                program.Terminate();
                Assert.True(program.m_Process.WaitForExit(10000));
                Assert.False(RunningProgram.IsListening());
            }
        }
    }
}
