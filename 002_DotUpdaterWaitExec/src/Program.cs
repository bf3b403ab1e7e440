/*
 * Waits for the process whose PID is the first argument to exit, then runs a program with the
 * remaining arguments and waits for it. With "--restart-me" second, the waited process's
 * executable path is captured first and started again at the end. A mutex named per PID serializes
 * waiters.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace DotUpdater.WaitExec
{
    public class WaitAndExecute
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 2)
                return;

            // first arg should be PID
            int pid = Int32.Parse(args[0]);
            string restartMe = "";
            // The program to run is always args[pos-1]; for "42 --restart-me up.exe a", pos
            // becomes 3, running up.exe with "a".
            int pos = 2;
            if (args[1] == "--restart-me")
            {
                pos++;
                try
                {
                    Process parent = Process.GetProcessById(pid);
                    if (parent != null)
                    {
                        // Read before waiting, since the path is unreachable once the process has
                        // exited.
                        restartMe = parent.MainModule.FileName;
                    }
                }
                catch { }
            }

            Mutex mutex = new Mutex(false,
                string.Format(CultureInfo.InvariantCulture, "WaitApplication_{0}", pid));

            // A second waiter on the same PID blocks here until this one has seen the exit.
            mutex.WaitOne();
            try
            {
                Process parentProcess = Process.GetProcessById(pid);
                while (!parentProcess.HasExited)
                    Thread.Sleep(100);
            }
            catch
            {
                // don't crash if the parent process was terminated already
            }

            mutex.ReleaseMutex();

            // Quoted, so an argument containing spaces reaches the program whole.
            for (int i = pos; i < args.Length; i++)
                if (args[i].Contains(" "))
                    args[i] = "\"" + args[i] + "\"";

            string arguments = string.Join(" ", args, pos, args.Length - pos);

            // Waiting here makes the restart below begin only after the program finishes.
            StartProcess(args[pos-1], arguments, true);

            if (!string.IsNullOrEmpty(restartMe))
            {
                StartProcess(restartMe, "", false);
            }
        }

        private static void StartProcess(string exeName, string arguments, bool waitForExit)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = exeName;
                process.StartInfo.Arguments = arguments;
                process.Start();

                if (waitForExit)
                {
                    process.WaitForExit();
                }
            }
        }
    }
}
