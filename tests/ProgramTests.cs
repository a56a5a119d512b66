/*
 * Starts the built Calvitec.exe under mono as a user does, and checks its exit codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Calvitec.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Starts Calvitec.exe from the test's output folder under mono, with arguments appended
        /// unquoted, waits up to 60 seconds, and returns its exit code, failing the test if it has
        /// not exited by then.
        /// </summary>
        private static int Run(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calvitec.exe") + "\" " + arguments);
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000), "Calvitec.exe " + arguments + " did not exit");
                return process.ExitCode;
            }
        }

        [Fact]
        public void PolicyTestPassesAndOtherArgumentsAreRefused()
        {
            // 64 is expected both for an unknown flag and for two flags given together.
            Assert.Equal(0, Run("--policy-test"));
            Assert.Equal(64, Run("--unknown"));
            Assert.Equal(64, Run("--self-test --policy-test"));
        }

        [Fact]
        public void SelfTestPassesOfflineAndDeletesItsProfile()
        {
            Assert.Equal(0, Run("--self-test"));
            // A passing run must leave no Calvitec-SelfTest-* folder in the temp directory.
            Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "Calvitec-SelfTest-*"));
        }
    }
}
