using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuateRix.Properties;

namespace QuateRix.Library
{
    /// <summary>
    /// The web API's shapes and the one request helper that every call goes through. Each request
    /// reads ApiBaseUrl when it is made and carries the launcher's version; a 426 answer records
    /// what the server asked for, any other answer clears it.
    /// </summary>
    public class Newton_Main
    {
        private const int HttpStatusUpgradeRequired = 426;
        /// <summary>
        /// One HttpClient is shared by all requests. After 30 seconds a request throws and ends as
        /// null in the catch.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static readonly string LauncherVersionHeader = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// These are static and overwritten by every request, so with parallel calls they describe
        /// whichever answer was handled last.
        /// </summary>
        public static bool LastRequestVersionRejected { get; private set; }
        public static string LastRequiredLauncherVersion { get; private set; }
        public static string LastServerMessage { get; private set; }

        public static Task<string> GetAddonsListResponse()
        {
            return Request("addons");
        }

        /// <summary>The answer's body, or null when the call failed or the server rejected this launcher.</summary>
        internal static async Task<string> Request(string path)
        {
            try
            {
                // A base ending in /api/ plus addons gives /api/addons. Without the final slash,
                // api is replaced and the result is /addons.
                Uri uri = new Uri(new Uri(Settings.Default.ApiBaseUrl), path);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    request.Headers.Add("X-Launcher-Version", LauncherVersionHeader);
                    using (HttpResponseMessage response = await Client.SendAsync(request).ConfigureAwait(false))
                    {
                        // The body is read before the status check because a 426 keeps it as the
                        // server's message.
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        LastRequestVersionRejected = (int)response.StatusCode == HttpStatusUpgradeRequired;
                        if (LastRequestVersionRejected)
                        {
                            // Only the first header value is used, and a missing header leaves
                            // null.
                            LastRequiredLauncherVersion = response.Headers.TryGetValues("X-Required-Launcher-Version", out IEnumerable<string> values) ? values.FirstOrDefault() : null;
                            LastServerMessage = body;
                            Logger.Log("服务端拒绝了启动器版本 " + LauncherVersionHeader + "（要求 " + LastRequiredLauncherVersion + "）: " + path);
                            return null;
                        }

                        // Cleared for every answer other than 426, including failed ones.
                        LastRequiredLauncherVersion = null;
                        LastServerMessage = null;
                        if (!response.IsSuccessStatusCode)
                        {
                            Logger.Log("接口请求失败 " + path + ": HTTP " + (int)response.StatusCode);
                            return null;
                        }

                        return body;
                    }
                }
            }
            catch (Exception ex)
            {
                // Timeouts, a bad base URL and network errors end here as null and leave the three
                // fields as they were.
                Logger.Log("接口请求失败 " + path + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Newtonsoft matches JSON names to these properties without regard to case.
        /// </summary>
        public class AddonsListResponse
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public string Description { get; set; }
            public string PictureUrl { get; set; }
            public bool Mandatory { get; set; }
            public long TotalSize { get; set; }
            public AddonArchive Archive { get; set; }
            public List<AddonFile> Files { get; set; }

            public static List<AddonsListResponse> FromJson(string json)
            {
                // A JSON null gives null rather than an empty list, and malformed JSON throws.
                return JsonConvert.DeserializeObject<List<AddonsListResponse>>(json);
            }
        }

        public class AddonArchive
        {
            public string DownloadUrl { get; set; }
            public long Size { get; set; }
            public string MD5Hash { get; set; }
        }

        public class AddonFile
        {
            public string DownloadUrl { get; set; }
            public string LocalTarget { get; set; }
            public long Size { get; set; }
            public string MD5Hash { get; set; }
        }

        public class GameFilesListResponse
        {
            public string Name { get; set; }
            public string Url { get; set; }
            public string TargetPath { get; set; }
            public long Size { get; set; }
            public long Timestamp { get; set; }
            public string MD5Hash { get; set; }
            public string SampleHash { get; set; }
            public int BlockSize { get; set; }
            public string[] Blocks { get; set; }
            public bool IsBase { get; set; }
            public bool IsHD { get; set; }
            public bool IsRoot { get; set; }
            public bool IsProgramData { get; set; }
            public bool Removed { get; set; }
        }

        public class RealmlistResponse
        {
            public string RealmlistAddress { get; set; }
        }

        public class LauncherArticlesResponse
        {
            public string Headline_EN { get; set; }
            public string Content_EN { get; set; }
            public string PictureUrl { get; set; }
            public string Author { get; set; }
            public string Date { get; set; }
        }

        public class ChangelogsResponse
        {
            public string Title { get; set; }
            public string Content { get; set; }
            public string Date { get; set; }
        }

        public class LauncherVersionResponse
        {
            public string Version { get; set; }
            public string DownloadUrl { get; set; }
        }
    }
}
