/*
 * Each public method pairs one API path with the type its JSON should become and hands both to
 * Fetch. Fetch awaits the raw text from Newton_Main.Request and deserializes it with Json.NET. A
 * null result can mean an empty answer or an answer that would not parse, and only the second case
 * is logged, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace QuateRix.Library
{
    /// <summary>
    /// Typed calls of the web API: each fetches through Newton_Main and gives null on failure.
    /// </summary>
    internal static class Newton_Peek
    {
        public static Task<List<Newton_Main.GameFilesListResponse>> GameFilesListResponse()
        {
            return Fetch<List<Newton_Main.GameFilesListResponse>>("game/files");
        }

        public static Task<Newton_Main.RealmlistResponse> RealmlistResponse()
        {
            return Fetch<Newton_Main.RealmlistResponse>("realmlist");
        }

        public static Task<List<Newton_Main.LauncherArticlesResponse>> LauncherArticlesResponse(int page)
        {
            // The page number goes straight into the query string, so page 1 gives
            // "articles?page=1".
            return Fetch<List<Newton_Main.LauncherArticlesResponse>>("articles?page=" + page);
        }

        public static Task<List<Newton_Main.ChangelogsResponse>> ChangelogsResponse()
        {
            return Fetch<List<Newton_Main.ChangelogsResponse>>("changelogs");
        }

        public static Task<Newton_Main.LauncherVersionResponse> LauncherVersionResponse()
        {
            return Fetch<Newton_Main.LauncherVersionResponse>("launcher/version");
        }

        private static async Task<T> Fetch<T>(string path) where T : class
        {
            // ConfigureAwait(false) lets the rest of Fetch run on any thread, since it touches no
            // UI; callers awaiting the returned task still resume on their own context. An
            // exception thrown by Request is outside the try below and reaches the caller.
            string json = await Newton_Main.Request(path).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
            {
                // Null, empty or whitespace-only text gives null without a log entry.
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                // A JSON shape that does not match T ends here and becomes null.
                Logger.Log("接口数据无法解析 " + path + ": " + ex.Message);
                return null;
            }
        }
    }
}
