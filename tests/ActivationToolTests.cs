/*
 * Tests the built updater tool end to end. Each test gets a fresh served folder, an application
 * folder holding only a copy of the tool, and a Python stub on a free loopback port that
 * http_proxy points at. Serve writes the feed and the files the stub serves, RunTool runs the tool
 * under mono from its application folder, and Dispose kills the stub.
 */
namespace DotUpdater.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using Xunit;

    /// <summary>
    /// Runs the tool from a copy of its build output, with the stub serving the feed
    /// </summary>
    public class ActivationToolTests : IDisposable
    {
        readonly string served = Programs.NewFolder();
        readonly string application = Programs.NewFolder();
        readonly Process server;

        public ActivationToolTests()
        {
            File.Copy(Path.Combine(Programs.Bin, "MicrosoftUpdaterTools.exe"), Path.Combine(application, "MicrosoftUpdaterTools.exe"));
            // Binding port 0 lets the system pick a free port; the listener stops at once so the
            // stub can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Programs.Start("python3", $"{Programs.Bin}/../../../../stubs/update-server.py {served} {port}", served);
            // No test starts until a connection to the stub succeeds.
            Programs.WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
            // The tool's mono process inherits this variable, so its requests to updates.example
            // go to the stub.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            server.Kill();
        }

        /// <summary>
        /// Serves a feed of the items, newest first, each "guid path content"
        /// </summary>
        void Serve(params string[] items)
        {
            string feed = "<rss version=\"2.0\"><channel>";
            foreach (string[] item in items.Select(line => line.Split(' ')))
            {
                feed += $"<item><guid>{item[0]}</guid><enclosure url=\"http://updates.example/{item[1]}\"/></item>";
                // The added ".." makes this create the item's parent folder, e.g. served/3 for
                // "3/app.dat".
                Directory.CreateDirectory(Path.Combine(served, item[1], ".."));
                File.WriteAllText(Path.Combine(served, item[1]), item[2]);
            }

            Directory.CreateDirectory(Path.Combine(served, "builds"));
            File.WriteAllText(Path.Combine(served, "builds/update.rss"), feed + "</channel></rss>");
        }

        int RunTool(string arguments)
        {
            return Programs.Mono(Path.Combine(application, "MicrosoftUpdaterTools.exe"), arguments, application);
        }

        [Fact]
        public void ActivatesPendingUpdatesOldestFirstOnceTheProcessHasExited()
        {
            // With u1 recorded, u3 and u2 are pending in feed order; activated last to first, u2
            // writes app.dat with "two", then u3 overwrites it with "three", and u1's old.dat is
            // never fetched.
            Serve("u3 3/app.dat three", "u2 2/app.dat two", "u1 1/old.dat one");
            string record = Path.Combine(application, "activated-updates.txt");
            File.WriteAllText(record, "u1\n");
            Process waited = Process.Start("sleep", "3");

            Assert.Equal(0, RunTool($"{waited.Id} MyApp"));

            Assert.True(waited.HasExited);
            Assert.Equal("three", File.ReadAllText(Path.Combine(application, "app.dat")));
            Assert.False(File.Exists(Path.Combine(application, "old.dat")));
            Assert.Equal(new[] { "u1", "u2", "u3" }, File.ReadAllLines(record));
        }

        [Fact]
        public void ActivatesNothingWithoutTheProcessOrWithAWrongNumberOfArguments()
        {
            Serve("u1 1/app.dat one");
            Process exited = Process.Start("true");
            exited.WaitForExit();
            Process waited = Process.Start("sleep", "1");

            // An exited process, one argument too many and one too few each still give exit code
            // 0, and the folder check below shows nothing was downloaded or recorded.
            Assert.Equal(0, RunTool($"{exited.Id} MyApp"));
            Assert.Equal(0, RunTool($"{waited.Id} MyApp extra"));
            Assert.Equal(0, RunTool($"{waited.Id}"));

            Assert.Equal(new[] { "MicrosoftUpdaterTools.exe" }, Directory.GetFiles(application).Select(Path.GetFileName));
        }
    }
}
