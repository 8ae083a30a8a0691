/*
 * Checks the game-file manifest the server returns and the steps run before launching the game.
 * Files are grouped by their folder under client/: base-client, base-hd and root-files set IsBase,
 * IsHD and IsRoot, and the group folder is dropped from TargetPath. Small files carry a whole-file
 * MD5, while large ones carry a sample hash and block hashes instead. A further test covers
 * Installed_Manifest, which records an installed file and stops matching once that file's write
 * time moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuateRix.Library;
using Xunit;

namespace QuateRix.Tests
{
    public class GameFileTests
    {
        [Fact]
        public async Task Manifest_gives_group_flags_md5_for_small_files_and_sample_and_block_hashes_for_large_ones()
        {
            using (Test_Server server = new Test_Server())
            {
                // Listed with TargetPath /Data/common.mpq, because the base-client group folder is
                // removed from the path.
                string small = Test_Server.Write(server.Data("client/base-client/Data/common.mpq"), "base");
                Test_Server.Write(server.Data("client/base-hd/Data/hd.mpq"), "hd");
                Test_Server.Write(server.Data("client/root-files/ZalbeRen64.exe"), "exe");
                string large = server.Data("client/push-updates/Data/patch-4.mpq");
                Directory.CreateDirectory(Path.GetDirectoryName(large));
                // 17 MiB of seeded random bytes, so the content is the same on every run and large
                // enough for block hashing.
                byte[] bytes = new byte[17 * 1024 * 1024];
                new Random(4).NextBytes(bytes);
                File.WriteAllBytes(large, bytes);

                List<Newton_Main.GameFilesListResponse> files = await Newton_Peek.GameFilesListResponse();

                Newton_Main.GameFilesListResponse common = files.Single(file => file.TargetPath == "/Data/common.mpq");
                Assert.True(common.IsBase && !common.IsHD && !common.IsRoot);
                Assert.Equal(await small.GetLocalFileMD5HashAsync(), common.MD5Hash);
                Assert.True(files.Single(file => file.Name == "hd.mpq").IsHD);
                Assert.True(files.Single(file => file.Name == "ZalbeRen64.exe").IsRoot);

                Newton_Main.GameFilesListResponse patch = files.Single(file => file.TargetPath == "/Data/patch-4.mpq");
                Assert.False(patch.IsBase);
                // Large files get an empty MD5; their check rests on the sample hash and the block
                // hashes.
                Assert.Equal(string.Empty, patch.MD5Hash);
                Assert.Equal(await Extensions.GetLocalFileSampleHashAsync(large), patch.SampleHash);
                Assert.Equal(4 * 1024 * 1024, patch.BlockSize);
                // 17 MiB cut into 4 MiB blocks gives four full blocks plus one of 1 MiB, five in
                // all.
                Assert.Equal(5, patch.Blocks.Length);
            }
        }

        [Fact]
        public async Task Play_preparation_writes_the_realmlists_accepts_the_terms_and_clears_the_cache()
        {
            using (Test_Server server = new Test_Server())
            {
                // The trailing newline is trimmed, so the written realmlist line ends right after
                // logon.example.
                Test_Server.Write(server.Data("realmlist.txt"), "logon.example\n");
                Directory.CreateDirectory(server.Game("Data/zhCN"));
                Directory.CreateDirectory(server.Game("Data/enUS"));
                Directory.CreateDirectory(server.Game("Data/Interface"));
                string config = Test_Server.Write(server.Game("WTF/Config.wtf"), "SET gxResolution \"1024x768\"\nSET readTOS \"0\"\n");
                Test_Server.Write(server.Game("Cache/WDB/creaturecache.wdb"), "x");
                // UpdateRealmlist writes Cache.RealmListAddress, so the address is fetched from
                // the server before it runs.
                Cache.RealmListAddress = (await Newton_Peek.RealmlistResponse()).RealmlistAddress;

                Game_Handler.UpdateRealmlist();
                Game_Handler.SetReadTOSandWindowMode();
                Game_Handler.ClearCache();

                Assert.Equal("set realmlist logon.example", File.ReadAllText(server.Game("Data/zhCN/realmlist.wtf")));
                Assert.Equal("set realmlist logon.example", File.ReadAllText(server.Game("Data/enUS/realmlist.wtf")));
                // Only the locale folders get a realmlist.wtf; Data/Interface is skipped.
                Assert.False(File.Exists(server.Game("Data/Interface/realmlist.wtf")));
                // gxResolution is kept, readTOS flips from 0 to 1, and readEULA and gxWindow are
                // added at the end.
                Assert.Equal(new[] { "SET gxResolution \"1024x768\"", "SET readTOS \"1\"", "SET readEULA \"1\"", "SET gxWindow \"1\"" }, File.ReadAllLines(config));
                Assert.False(Directory.Exists(server.Game("Cache")));
            }
        }

        [Fact]
        public void Installed_manifest_matches_a_recorded_file_until_its_write_time_changes()
        {
            using (Test_Server server = new Test_Server())
            {
                string file = Test_Server.Write(server.Game("Data/patch-4.mpq"), "patch");
                // 5 is the byte length of the file's content, "patch".
                Installed_Manifest.Record(file, 5, 1700000000);

                Assert.True(Installed_Manifest.Matches(file, 5, 1700000000));
                // A different value in the last argument counts as a mismatch.
                Assert.False(Installed_Manifest.Matches(file, 5, 1700000001));

                File.SetLastWriteTimeUtc(file, File.GetLastWriteTimeUtc(file).AddMinutes(-5));
                // Moving the file's write time back five minutes makes the record stop matching,
                // while the entry itself stays.
                Assert.False(Installed_Manifest.Matches(file, 5, 1700000000));
                Assert.True(Installed_Manifest.Contains(file));
            }
        }
    }
}
