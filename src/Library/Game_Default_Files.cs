namespace QuateRix.Library
{
    internal static class Game_Default_Files
    {
        /// <summary>Client patches whose copies outside the server list are backed up.</summary>
        public static readonly string[] UpdateableExtensions = { ".mpq" };

        /// <summary>
        /// Game-relative paths of files that players change themselves; while IgnoreDefaultFiles is
        /// set they are never downloaded (Game_Handler writes the realmlist files).
        /// </summary>
        public static readonly string[] IgnoreList =
        {
            "\\Data\\zhCN\\realmlist.wtf",
            "\\Data\\zhTW\\realmlist.wtf",
            "\\Data\\enUS\\realmlist.wtf",
            "\\Data\\enGB\\realmlist.wtf",
            "\\Data\\deDE\\realmlist.wtf",
            "\\Data\\frFR\\realmlist.wtf",
            "\\Data\\esES\\realmlist.wtf",
            "\\Data\\esMX\\realmlist.wtf",
            "\\Data\\ruRU\\realmlist.wtf",
            "\\Data\\koKR\\realmlist.wtf"
        };
    }
}
