/*
 * Checks path and install rules. It covers when a game folder counts as a fresh install, and that
 * add-on folder names and file targets cannot leave the AddOns folder. It also checks that
 * IsPathInsideDirectory compares whole path segments, not text prefixes.
 */
using System.IO;
using QuateRix.Library;
using Xunit;

namespace QuateRix.Tests
{
    public class RuleTests
    {
        [Fact]
        public void A_game_folder_without_the_game_or_its_data_is_a_fresh_install()
        {
            using (Test_Server server = new Test_Server())
            {
                // An empty game folder is fresh; the game executable alone, or a Data folder
                // alone, is enough to make it not fresh.
                Assert.True(Game_Updater.IsFreshGameInstall());
                string game = Test_Server.Write(server.Game("ZalbeRen64.exe"), "exe");
                Assert.False(Game_Updater.IsFreshGameInstall());
                File.Delete(game);
                Directory.CreateDirectory(server.Game("Data"));
                Assert.False(Game_Updater.IsFreshGameInstall());
            }
        }

        [Fact]
        public void Addon_paths_stay_inside_their_folders()
        {
            using (Test_Server server = new Test_Server())
            {
                // Names that resolve to the AddOns folder itself or to its parent give an empty
                // string instead of a path.
                Assert.Equal(string.Empty, Addon_Handler.GetAddonFolder(".."));
                Assert.Equal(string.Empty, Addon_Handler.GetAddonFolder("."));
                Assert.Equal(string.Empty, Addon_Handler.GetAddonFolder("Foo/.."));
                Assert.Equal(Path.Combine(server.AddonsFolder, "Foo", "Foo.toc"), Addon_Handler.GetAddonFileTarget("Foo", "Interface/AddOns/Foo/Foo.toc"));
                // The .. segment would move the file into Bar, outside Foo, so no target is
                // returned.
                Assert.Equal(string.Empty, Addon_Handler.GetAddonFileTarget("Foo", "Interface/AddOns/Foo/../Bar/x.lua"));
            }
        }

        [Fact]
        public void A_sibling_whose_name_starts_with_the_directory_is_not_inside_it()
        {
            string root = Path.Combine(Path.GetTempPath(), "A");
            Assert.True(root.IsPathInsideDirectory(Path.Combine(root, "x.lua")));
            // The directory itself counts as inside.
            Assert.True(root.IsPathInsideDirectory(root));
            // AB starts with the text A but is a sibling folder, so it is outside.
            Assert.False(root.IsPathInsideDirectory(Path.Combine(Path.GetTempPath(), "AB", "x.lua")));
        }
    }
}
