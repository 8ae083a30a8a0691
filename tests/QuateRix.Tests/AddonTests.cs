/*
 * Exercises the add-on flow from start to finish against a local Api_Server set up by Test_Server.
 * It covers listing served add-ons, installing them from a zip or file by file, telling installed
 * from update-available, uninstalling, and scanning the local AddOns folder. Each test builds its
 * server data and game folder from scratch inside a using block, so nothing carries over between
 * tests. A served add-on is an addon.json plus either addons/<name>/<name>.zip or loose files
 * under addons/<name>/files. Fetch reads a fresh listing each time, so every check sees the server
 * as it is at that moment.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuateRix.Library;
using Xunit;

namespace QuateRix.Tests
{
    public class AddonTests
    {
        /// <summary>
        /// One archive holding two top-level folders, Pack and PackExtra; installing it must create
        /// both and record both in the stamp.
        /// </summary>
        private static readonly Dictionary<string, string> PackV1 = new Dictionary<string, string>
        {
            ["Pack/Pack.toc"] = "## Title: Pack\n## Version: 1.0\n",
            ["PackExtra/extra.lua"] = "print(1)\n"
        };

        /// <summary>
        /// Serves an add-on with no zip, only loose files under files/, so its listing entry has
        /// per-file entries and a null Archive.
        /// </summary>
        private static void ServeSolo(Test_Server server)
        {
            server.WriteAddonInfo("Solo");
            Test_Server.Write(server.Data("addons/Solo/files/Solo.toc"), "## Title: Solo\n");
            // Four bytes, so the listed entry for this file has Size 4.
            Test_Server.Write(server.Data("addons/Solo/files/sub/main.lua"), "aaaa");
        }

        /// <summary>
        /// Re-reads the whole server list on each call; Single throws if the name is missing or
        /// listed twice, which fails the test.
        /// </summary>
        private static async Task<Newton_Main.AddonsListResponse> Fetch(string name)
        {
            return (await Addon_Handler.FetchServerAddons()).Single(addon => addon.Name == name);
        }

        [Fact]
        public async Task Server_list_reads_archive_and_per_file_entries_and_reports_a_locked_feature()
        {
            using (Test_Server server = new Test_Server())
            {
                server.WriteAddonInfo("Pack");
                server.WriteZip("addons/Pack/Pack.zip", PackV1);
                ServeSolo(server);

                List<Newton_Main.AddonsListResponse> addons = await Addon_Handler.FetchServerAddons();

                Newton_Main.AddonsListResponse pack = addons.Single(addon => addon.Name == "Pack");
                // Archive size and MD5 are compared with the zip on disk, so the listing must
                // describe the current file exactly.
                Assert.Equal(new FileInfo(server.Data("addons/Pack/Pack.zip")).Length, pack.Archive.Size);
                Assert.Equal(await server.Data("addons/Pack/Pack.zip").GetLocalFileMD5HashAsync(), pack.Archive.MD5Hash);
                Newton_Main.AddonsListResponse solo = addons.Single(addon => addon.Name == "Solo");
                Assert.Null(solo.Archive);
                // The files/ prefix is dropped and the rest lands under Interface/AddOns/Solo,
                // keeping the sub folder.
                Assert.Contains(solo.Files, file => file.LocalTarget == "Interface/AddOns/Solo/sub/main.lua" && file.Size == 4);

                // With the whole addons folder gone, the list call gives null rather than an empty
                // list, and the handler keeps a note string for display.
                Directory.Delete(server.Data("addons"), true);
                Assert.Null(await Addon_Handler.FetchServerAddons());
                Assert.Equal("服务端插件列表当前未开放", Addon_Handler.LastServerAddonsNote);
            }
        }

        [Fact]
        public async Task Archive_install_extracts_its_folders_stamps_them_and_sees_a_changed_zip_as_an_update()
        {
            using (Test_Server server = new Test_Server())
            {
                server.WriteAddonInfo("Pack");
                server.WriteZip("addons/Pack/Pack.zip", PackV1);

                Assert.True(await Test_Server.Install(await Fetch("Pack")));

                Assert.True(File.Exists(Path.Combine(server.AddonsFolder, "Pack", "Pack.toc")));
                Assert.True(File.Exists(Path.Combine(server.AddonsFolder, "PackExtra", "extra.lua")));
                // The stamp lists the extracted top-level folders in this order, and these are
                // what uninstall later removes.
                Assert.Equal(new[] { "Pack", "PackExtra" }, Addon_Handler.ReadStamp("Pack").Folders);
                Assert.Equal(Addon_State.Installed, await Addon_Handler.GetStateAsync(await Fetch("Pack")));

                // addon.json still says 1.0, so the update is detected from the changed zip
                // itself, not from the version field.
                server.WriteZip("addons/Pack/Pack.zip", new Dictionary<string, string> { ["Pack/Pack.toc"] = "## Title: Pack\n## Version: 2.0\n" });
                Assert.Equal(Addon_State.UpdateAvailable, await Addon_Handler.GetStateAsync(await Fetch("Pack")));
            }
        }

        [Fact]
        public async Task Per_file_install_places_each_file_and_finds_an_update_by_md5()
        {
            using (Test_Server server = new Test_Server())
            {
                ServeSolo(server);

                Assert.True(await Test_Server.Install(await Fetch("Solo")));

                Assert.Equal("aaaa", File.ReadAllText(Path.Combine(server.AddonsFolder, "Solo", "sub", "main.lua")));
                Assert.Equal(Addon_State.Installed, await Addon_Handler.GetStateAsync(await Fetch("Solo")));

                // Same size, other bytes: only the hash tells them apart.
                File.WriteAllText(server.Data("addons/Solo/files/sub/main.lua"), "bbbb");
                Assert.Equal(Addon_State.UpdateAvailable, await Addon_Handler.GetStateAsync(await Fetch("Solo")));
            }
        }

        [Fact]
        public async Task Failed_installs_stop_and_leave_the_earlier_folder_in_place()
        {
            using (Test_Server server = new Test_Server())
            {
                // A folder without a stamp is already in place; a failed install must leave it
                // untouched.
                string earlierPack = Test_Server.Write(Path.Combine(server.AddonsFolder, "Pack", "old.txt"), "old");
                server.WriteAddonInfo("Pack");
                server.WriteZip("addons/Pack/Pack.zip", PackV1);
                Newton_Main.AddonsListResponse pack = await Fetch("Pack");
                // The zip changes after the list was read, so its MD5 no longer matches.
                server.WriteZip("addons/Pack/Pack.zip", new Dictionary<string, string> { ["Pack/other.lua"] = "x" });

                // The entry still carries the old zip's MD5, so the downloaded file fails the
                // check and StoppedEvent ends the install.
                Assert.False(await Test_Server.Install(pack));
                Assert.True(File.Exists(earlierPack));
                Assert.False(File.Exists(Path.Combine(server.AddonsFolder, "Pack", "other.lua")));

                string earlierSolo = Test_Server.Write(Path.Combine(server.AddonsFolder, "Solo", "old.txt"), "old");
                ServeSolo(server);
                Newton_Main.AddonsListResponse solo = await Fetch("Solo");
                // The file is still listed but no longer served, so its download fails.
                File.Delete(server.Data("addons/Solo/files/sub/main.lua"));

                Assert.False(await Test_Server.Install(solo));
                Assert.True(File.Exists(earlierSolo));
                // No Solo.bak backup is left behind after the failed per-file install.
                Assert.False(Directory.Exists(Path.Combine(server.AddonsFolder, "Solo.bak")));
            }
        }

        [Fact]
        public void Uninstall_removes_the_stamped_folders_their_backups_and_the_stamp()
        {
            using (Test_Server server = new Test_Server())
            {
                foreach (string folder in new[] { "Pack", "PackExtra", "Pack.bak" })
                {
                    Test_Server.Write(Path.Combine(server.AddonsFolder, folder, "a.lua"), "a");
                }
                // The stamp names only Pack and PackExtra; Pack.bak is not listed, yet it must
                // still be removed.
                Addon_Handler.WriteStamp("Pack", "1.0", "md5", 1, new[] { "Pack", "PackExtra" });

                Assert.True(Addon_Handler.DeleteAddon("Pack"));

                // After uninstall, the only directory allowed to remain is one whose path ends in
                // State_Folder.
                Assert.DoesNotContain(Directory.GetDirectories(server.AddonsFolder), folder => !folder.EndsWith(Addon_Handler.State_Folder));
                Assert.Null(Addon_Handler.ReadStamp("Pack"));
                Assert.False(Addon_Handler.IsAddonInstalled("Pack"));
            }
        }

        [Fact]
        public void Local_scan_reads_toc_titles_and_keeps_only_addons()
        {
            using (Test_Server server = new Test_Server())
            {
                Test_Server.Write(Path.Combine(server.AddonsFolder, "Alpha", "Alpha.toc"), "## Title: |cff00ff00Alpha|r Tools\n## Version: |cffff00002.1|r\n");
                Test_Server.Write(Path.Combine(server.AddonsFolder, "Alpha.bak", "Alpha.toc"), "## Title: Old\n");
                Test_Server.Write(Path.Combine(server.AddonsFolder, "Blizzard_Raid", "Raid.lua"), "x");
                Test_Server.Write(Path.Combine(server.AddonsFolder, "Loose", "loose.lua"), "x");

                List<Local_Addon> addons = Addon_Handler.ScanInstalledAddons();

                // Alpha.bak and Loose are dropped; the other folder without a .toc file is still
                // kept.
                Assert.Equal(new[] { "Alpha", "Blizzard_Raid" }, addons.Select(addon => addon.FolderName).OrderBy(name => name));
                Local_Addon alpha = addons.Single(addon => addon.FolderName == "Alpha");
                // The |c colour prefix and the |r reset are stripped from both the title and the
                // version.
                Assert.Equal("Alpha Tools", alpha.Title);
                Assert.Equal("2.1", alpha.Version);
            }
        }
    }
}
