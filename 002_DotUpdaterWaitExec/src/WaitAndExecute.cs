/*
 * Waits for the process whose id is given to exit and, with --restart-me, until no file under its
 * folder is locked, letting the user retry or cancel. It then runs the update command to
 * completion and relaunches the first program without waiting.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

namespace DotUpdater.WaitExec
{
	public class WaitAndExecute
	{
		[STAThread]
		static void Main(string[] args)
		{
			if (args.Length < 2)
				return;

			Int32 pid = Int32.Parse(args[0]);

			String restartMeExec = "";

			// The update executable sits just before index arg, e.g. "42 --restart-me up.exe a b"
			// gives arg 3, exe up.exe, arguments "a b".
			Int32 arg = 2;
			if (args[1] == "--restart-me")
			{
				arg++;

				try
				{
					// The path must be read while the process still runs; otherwise the restart is
					// silently dropped.
					Process p = Process.GetProcessById(pid);
					if (p != null)
					    restartMeExec = p.MainModule.FileName;
				}
				catch {}
			}

			// Named by pid, so helpers waiting on one process take turns.
			using(Mutex m = new Mutex(false, String.Format(CultureInfo.InvariantCulture, "WaitApplication_{0}", pid)))
			{
				m.WaitOne();

				try
				{
					// Throws if the process already exited, which counts as done.
					Process p = Process.GetProcessById(pid);
					while (!p.HasExited)
						Thread.Sleep(100);
				}
				catch
				{ }

				m.ReleaseMutex();
			}

			Thread.Sleep(1000);

			if (!String.IsNullOrEmpty(restartMeExec))
			{
				String folder = Path.GetDirectoryName(restartMeExec);
				WaitFolderIsUnlocked(folder);
			}

			// Quoted, so an argument that holds a space reaches the program whole.
			for (Int32 i = arg; i < args.Length; i++)
				if (args[i].Contains(" "))
					args[i] = "\"" + args[i] + "\"";

			String cmd = String.Join(" ", args, arg, args.Length - arg);

			StartProcess(args[arg - 1], cmd, true);

			if (!String.IsNullOrEmpty(restartMeExec))
			{
				StartProcess(restartMeExec, "", false);
			}
		}

		private static void WaitFolderIsUnlocked(String folder)
		{
			while (true)
			{
				if (!IsFolderLocked(folder))
					break;

				if (MessageBox.Show("Папка, содержащая Баланс заблокированна.\nДля продолжения обновления закройте все программы работающие с папкой:\n" + folder,
					"Внимание!", MessageBoxButtons.RetryCancel, MessageBoxIcon.Question) != DialogResult.Retry)
				{
					// Cancel ends the helper, so the update never runs.
					Process.GetCurrentProcess().Kill();
				}

				Thread.Sleep(2000);
			}
		}

		private static Boolean IsFolderLocked(String folder)
		{
			String[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);

			foreach (String file in files)
			{
				if (IsFileLocked(file))
					return true;
			}

			return false;
		}

		private static Boolean IsFileLocked(String file)
		{
			try
			{
				// Any failure to open, access denied included, counts as locked.
				using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
				{}
			}
			catch
			{
				return true;
			}

			return false;
		}

		private static void StartProcess(String exeName, String arguments, Boolean waitForExit)
		{
			using (Process p = new Process())
			{
				p.StartInfo.FileName = exeName;
				p.StartInfo.Arguments = arguments;

				p.Start();
				if (waitForExit)
					p.WaitForExit();
			}
		}
	}
}
