/*
 * Gives each test its own temporary data and game folders and a local Api_Server on a free
 * loopback port. It points Settings.Default.ApiBaseUrl and Launcher_Settings.GamePath at them.
 * Those settings are shared by the whole process, so the assembly attribute turns off parallel
 * test runs, which stops one test's server and paths from being replaced under another. Helpers
 * write files, zips and addon.json under the data folder, and Install drives Addon_Downloader
 * until it completes or stops. Dispose stops the server but leaves the folders on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using QuateRix.Library;
using QuateRix.Properties;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuateRix.Tests
{
    /// <summary>
    /// The API stand-in on a free 127.0.0.1 port with its own data folder, and a fresh game folder;
    /// ApiBaseUrl and GamePath point at them for one test.
    /// </summary>
    internal sealed class Test_Server : IDisposable
    {
        private readonly Api_Server server;

        public Test_Server()
        {
            // A new GUID per instance keeps the folders of different tests apart.
            string root = Path.Combine(Path.GetTempPath(), "quaterix-" + Guid.NewGuid().ToString("N"));
            DataFolder = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
            GameFolder = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;

            // Binding to port 0 lets the OS pick a free port, which is read back and then released
            // for the server to use.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            server = new Api_Server(DataFolder, port);
            server.Start();
            Settings.Default.ApiBaseUrl = server.ApiBaseUrl;
            Launcher_Settings.GamePath = GameFolder;
        }

        public string DataFolder { get; }
        public string GameFolder { get; }
        public string AddonsFolder => Path.Combine(GameFolder, "Interface", "AddOns");

        public string Data(string relativePath)
        {
            return Path.Combine(DataFolder, relativePath);
        }

        public string Game(string relativePath)
        {
            return Path.Combine(GameFolder, relativePath);
        }

        public static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void WriteZip(string relativePath, IDictionary<string, string> entries)
        {
            string path = Data(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Deleting first makes Create mode start from an empty archive when a test rewrites a
            // zip.
            File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, string> entry in entries)
                {
                    // Entries are written as UTF-8 text; disposing the writer closes each entry
                    // stream before the next entry is created.
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry.Key).Open(), Encoding.UTF8))
                    {
                        writer.Write(entry.Value);
                    }
                }
            }
        }

        public void WriteAddonInfo(string name)
        {
            // Every add-on is listed with version 1.0 and Mandatory set to false, and its
            // description repeats the name.
            Write(Data("addons/" + name + "/addon.json"), "{\"Version\":\"1.0\",\"Description\":\"" + name + "\",\"Mandatory\":false,\"PictureUrl\":\"\"}");
        }

        /// <summary>Runs the launcher's add-on downloader to its end; true on CompletedEvent, false on StoppedEvent.</summary>
        public static async Task<bool> Install(Newton_Main.AddonsListResponse addon)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            Addon_Downloader downloader = new Addon_Downloader();
            // TrySetResult keeps only the first of the two events, so a later second event cannot
            // throw.
            downloader.CompletedEvent += (sender, e) => done.TrySetResult(true);
            downloader.StoppedEvent += (sender, reason) => done.TrySetResult(false);
            downloader.Prepare(addon);
            Assert.True(downloader.Start());
            // Waits at most 60 seconds; if the delay finishes first, the assertion fails instead
            // of hanging the test run.
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(60))));
            return done.Task.Result;
        }

        public void Dispose()
        {
            server.Stop();
        }
    }
}
