/*
 * Starts processes with a working folder and stdin text, waits for them within a minute, and polls
 * conditions, failing the test through xunit asserts when a limit is hit.
 */
namespace DotUpdater.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Runs programs as processes, the built ones with mono, the way a user does
    /// </summary>
    static class Programs
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call makes a new folder
            // under the temp path.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        public static Process Start(string file, string arguments, string folder, string stdin = "")
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardInput = true };
            Process process = Process.Start(info);
            // Closing stdin right after writing lets the child read exactly this text and then end
            // of input; with the default empty text it sees end of input at once.
            process.StandardInput.Write(stdin);
            process.StandardInput.Close();
            return process;
        }

        /// <summary>
        /// Fails, killing the process, unless it exits within a minute
        /// </summary>
        public static int Exited(Process process)
        {
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                Assert.Fail("still running: " + process.StartInfo.Arguments);
            }

            return process.ExitCode;
        }

        public static int Mono(string exe, string arguments, string folder)
        {
            return Exited(Start("mono", exe + " " + arguments, folder));
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Checks up to 150 times, 100 ms apart, about 15 seconds, then asserts once more so a
            // late success still passes.
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition());
        }
    }
}
