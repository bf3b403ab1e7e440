namespace Microsoft.Updater.Tools
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Threading;
    using DotUpdater;

    /// <summary>
    /// Process that active application activation process in second
    /// console execution
    /// </summary>
    public class PostApplicationExitActivationProcess
    {
        /// <summary>
        /// Console main execution routine
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length != 2) return;
                
            
            Process waitProcess = null;
            int waitProcessId = int.Parse(args[0]);
            String applicationName = args[1];

            Mutex mutex = new Mutex(false, string.Format(CultureInfo.InvariantCulture,"WaitApplication_{0}", applicationName));
            // Wait for our turn to run 
            mutex.WaitOne();

            // Retrieves the process for meaning process id
            try
            {
                waitProcess = Process.GetProcessById(waitProcessId);
            }
            catch
            {                                
                mutex.ReleaseMutex();
                return;
            }

            // Wait for process to exit
            while (!waitProcess.HasExited) Thread.Sleep(100);

            // Now we can resume the activation of any updates (ie the activation process is
            // considered in PreExit state until triggering process really shutdown.
            Updater updater = new Updater(null, "http://updates.example/builds/update.rss");
            updater.Load();
            updater.ResumePendingUpdates();
            
            // Indicates to real updater host our update has been completed
            // so it can safely resume
            mutex.ReleaseMutex();
        }
    }
}
