/*
 * Runs the uninstaller with no arguments and expects exit code 0 and a log line saying no
 * parameter was given.
 */
using Xunit;

namespace UninstallHPSA.Tests
{
    public class StartTests
    {
        [Fact]
        public void WithoutSwitchLogsAndExitsZero()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                Assert.Equal(0, sandbox.Run(""));
                Assert.Contains("called without any parameter", sandbox.Log);
            }
        }
    }
}
