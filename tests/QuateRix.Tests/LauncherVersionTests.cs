/*
 * Covers the launcher version gate. If the server's minimum version is above the launcher's own
 * version, requests fail and the reason is recorded. A served launcher binary is compared with
 * this one by assembly version to decide whether the launcher must update.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using QuateRix.Library;
using Xunit;

namespace QuateRix.Tests
{
    public class LauncherVersionTests
    {
        [Fact]
        public async Task A_rejected_version_is_recorded_until_the_next_accepted_request()
        {
            using (Test_Server server = new Test_Server())
            {
                Test_Server.Write(server.Data("realmlist.txt"), "logon.example");
                string minimum = Test_Server.Write(server.Data("min-launcher-version.txt"), "99.0.0");

                // The minimum of 99.0.0 is above this launcher, so the request is refused and
                // gives null.
                Assert.Null(await Newton_Peek.RealmlistResponse());
                Assert.True(Newton_Main.LastRequestVersionRejected);
                Assert.Equal("99.0.0", Newton_Main.LastRequiredLauncherVersion);
                Assert.False(string.IsNullOrWhiteSpace(Newton_Main.LastServerMessage));

                // Setting the minimum to the launcher's own version header lets the next request
                // pass, and that accepted request clears all three fields.
                File.WriteAllText(minimum, Newton_Main.LauncherVersionHeader);
                Assert.Equal("logon.example", (await Newton_Peek.RealmlistResponse()).RealmlistAddress);
                Assert.False(Newton_Main.LastRequestVersionRejected);
                Assert.Null(Newton_Main.LastRequiredLauncherVersion);
                Assert.Null(Newton_Main.LastServerMessage);
            }
        }

        [Fact]
        public async Task Only_a_newer_launcher_on_the_server_requires_an_update()
        {
            using (Test_Server server = new Test_Server())
            {
                string served = server.Data("launcher/ZalbeRen Launcher.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(served));
                // Serving a copy of the running launcher assembly gives equal versions, which
                // needs no update.
                File.Copy(typeof(Newton_Main).Assembly.Location, served);
                Assert.False(await Launcher_Updater.RequiresUpdate());

                // A launcher assembly that only carries a higher version.
                AssemblyName newer = new AssemblyName("ZalbeRen Launcher") { Version = new Version(99, 0, 0, 0) };
                AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(newer, AssemblyBuilderAccess.Save, Path.GetDirectoryName(served));
                builder.DefineDynamicModule("ZalbeRen Launcher.exe", "ZalbeRen Launcher.exe");
                // The served copy is deleted first so that Save can write the new assembly at the
                // same path.
                File.Delete(served);
                builder.Save("ZalbeRen Launcher.exe");
                Assert.True(await Launcher_Updater.RequiresUpdate());
            }
        }
    }
}
