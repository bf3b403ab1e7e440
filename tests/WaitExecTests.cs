/*
 * Runs the wait-exec helper under mono with a process id, an optional --restart-me and a command.
 * The tests check that the command runs only after that process has exited, that --restart-me
 * starts the waited program again afterwards, and that while the application folder is locked the
 * helper shows a Retry window.
 */
namespace DotUpdater.Tests
{
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Xunit;

    public class WaitExecTests
    {
        static readonly string Exe = Path.Combine(Programs.Bin, "DotUpdaterWaitExec.exe");

        static string CopyToAppFolder(string folder, string program)
        {
            // The program lands in an "app" subfolder, so the waited process runs from its own
            // folder inside the test folder.
            string copy = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "app")).FullName, Path.GetFileName(program));
            File.Copy(program, copy);
            return copy;
        }

        static bool Xdotool(string arguments)
        {
            // True when xdotool exits with 0, so WaitFor can poll until a search finds a window.
            return Programs.Exited(Programs.Start("xdotool", arguments, Programs.Bin)) == 0;
        }

        [Fact]
        public void RunsTheProgramWithItsArgumentsOnceTheProcessHasExited()
        {
            string folder = Programs.NewFolder();
            Process waited = Process.Start("sleep", "2");

            // The program touches its files only when the waited process is gone, and late
            Assert.Equal(0, Programs.Mono(Exe, $"{waited.Id} sh -c \"kill -0 {waited.Id} || (sleep 1; touch 'a b' c)\"", folder));
            // The files being there as soon as the helper returns show it waited for the command,
            // with the whole -c script reaching sh as one argument.
            Assert.Equal(new[] { "a b", "c" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));

            // Given a process id and no command, the helper still exits with 0 and creates
            // nothing.
            Assert.Equal(0, Programs.Mono(Exe, "1", folder));
            Assert.Equal(2, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void RestartMeStartsTheWaitedProgramAgainAfterTheUpdate()
        {
            string folder = Programs.NewFolder();
            Process waited = Programs.Start(CopyToAppFolder(folder, "/bin/sh"), "-c \"sleep 2\"", folder);

            // Restarted without arguments, the shell runs what it reads from the helper's input
            Programs.Exited(Programs.Start("mono", $"{Exe} {waited.Id} --restart-me touch updated", folder, "touch restarted\n"));

            Assert.True(File.Exists(Path.Combine(folder, "updated")));
            Programs.WaitFor(() => File.Exists(Path.Combine(folder, "restarted")));
        }

        [Fact]
        public void RestartMeRunsTheUpdateOnlyOnRetryOnceTheFolderIsUnlocked()
        {
            string folder = Programs.NewFolder();
            // The copied sleep runs from the app folder for a minute, keeping that folder locked
            // after the waited shell exits.
            Process locker = Process.Start(CopyToAppFolder(folder, "/bin/sleep"), "60");
            Process waited = Programs.Start(CopyToAppFolder(folder, "/bin/sh"), "-c \"sleep 1\"", folder);
            Process helper = Programs.Start("mono", $"{Exe} {waited.Id} --restart-me touch updated", folder);

            Programs.WaitFor(() => Xdotool("search --name Retry"));
            Assert.False(File.Exists(Path.Combine(folder, "updated")));

            locker.Kill();
            locker.WaitForExit();
            // Return is sent only after the locker is gone, so the retry that follows finds the
            // folder free and runs the update.
            Assert.True(Xdotool("key Return"));
            Programs.Exited(helper);
            Assert.True(File.Exists(Path.Combine(folder, "updated")));
        }
    }
}
