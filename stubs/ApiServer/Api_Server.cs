// Stand-in for the launcher's web API (see shared/API.md), the game's server that is not part of
// this project. Every answer is computed from the files of one data folder; it listens on
// 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class Api_Server
    {
        private const long HashLimit = 16L * 1024 * 1024;
        private const int BlockSize = 4 * 1024 * 1024;
        private const int SampleSize = 1024 * 1024;
        private const int ArticlesPerPage = 10;
        private const string LauncherFile = "launcher/ZalbeRen Launcher.exe";

        private readonly string dataFolder;
        private readonly HttpListener listener = new HttpListener();

        public Api_Server(string dataFolder, int port)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; }

        /// <summary>The value for the launcher's ApiBaseUrl setting.</summary>
        public string ApiBaseUrl => BaseUrl + "api/";

        public void Start()
        {
            listener.Start();
            Task.Run(ListenAsync);
        }

        public void Stop()
        {
            listener.Close();
        }

        private async Task ListenAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                if (path.StartsWith("files/", StringComparison.Ordinal))
                {
                    SendFile(context, path.Substring("files/".Length));
                }
                else if (path.StartsWith("api/", StringComparison.Ordinal))
                {
                    AnswerApi(context, path.Substring("api/".Length));
                }
                else
                {
                    SendText(response, 404, "Not found");
                }
            }
            catch (Exception ex)
            {
                try { SendText(response, 500, ex.Message); } catch { }
            }
        }

        private void AnswerApi(HttpListenerContext context, string path)
        {
            HttpListenerResponse response = context.Response;
            string minimumFile = DataPath("min-launcher-version.txt");
            string required = File.Exists(minimumFile) ? File.ReadAllText(minimumFile).Trim() : null;
            if (required != null
                && Version.TryParse(context.Request.Headers["X-Launcher-Version"], out Version asked)
                && asked < Version.Parse(required))
            {
                response.AddHeader("X-Required-Launcher-Version", required);
                SendText(response, 426, "This launcher version is no longer supported; please update to " + required + ".");
                return;
            }

            switch (path)
            {
                case "launcher/version":
                    if (!File.Exists(DataPath(LauncherFile)))
                    {
                        SendText(response, 404, "No launcher");
                        return;
                    }
                    SendJson(response, new { Version = AssemblyName.GetAssemblyName(DataPath(LauncherFile)).Version.ToString(3), DownloadUrl = FileUrl(LauncherFile) });
                    return;
                case "game/files":
                    SendJson(response, GameFiles());
                    return;
                case "realmlist":
                    SendJson(response, new { RealmlistAddress = File.ReadAllText(DataPath("realmlist.txt")).Trim() });
                    return;
                case "articles":
                    int page = int.TryParse(context.Request.QueryString["page"], out int pageAsked) && pageAsked > 0 ? pageAsked : 1;
                    SendJson(response, JArray.Parse(File.ReadAllText(DataPath("articles.json"))).Skip((page - 1) * ArticlesPerPage).Take(ArticlesPerPage));
                    return;
                case "changelogs":
                    SendJson(response, JArray.Parse(File.ReadAllText(DataPath("changelogs.json"))));
                    return;
                case "addons":
                    if (!Directory.Exists(DataPath("addons")))
                    {
                        SendText(response, 200, "Feature is currently locked");
                        return;
                    }
                    SendJson(response, Addons());
                    return;
                default:
                    SendText(response, 404, "Not found");
                    return;
            }
        }

        private List<object> GameFiles()
        {
            List<object> entries = new List<object>();
            string client = DataPath("client");
            foreach (string groupFolder in Directory.GetDirectories(client))
            {
                string group = Path.GetFileName(groupFolder);
                foreach (string file in Directory.GetFiles(groupFolder, "*", SearchOption.AllDirectories).OrderBy(item => item, StringComparer.Ordinal))
                {
                    FileInfo info = new FileInfo(file);
                    bool large = info.Length >= HashLimit;
                    entries.Add(new
                    {
                        Name = info.Name,
                        Url = FileUrl(Relative(file)),
                        TargetPath = "/" + Relative(file, groupFolder),
                        Size = info.Length,
                        Timestamp = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds(),
                        MD5Hash = large ? string.Empty : Hex(Md5(File.ReadAllBytes(file))),
                        SampleHash = large ? SampleHash(file) : string.Empty,
                        BlockSize = large ? BlockSize : 0,
                        Blocks = large ? BlockHashes(file) : new string[0],
                        IsBase = group == "base-client" || group == "base-hd",
                        IsHD = group == "base-hd",
                        IsRoot = group == "root-files",
                        IsProgramData = false,
                        Removed = false
                    });
                }
            }

            string removed = Path.Combine(client, "removed.txt");
            if (File.Exists(removed))
            {
                foreach (string target in File.ReadAllLines(removed).Select(line => line.Trim()).Where(line => line.Length > 0))
                {
                    entries.Add(new { Name = Path.GetFileName(target), Url = string.Empty, TargetPath = target, Removed = true });
                }
            }

            return entries;
        }

        private List<object> Addons()
        {
            List<object> addons = new List<object>();
            foreach (string folder in Directory.GetDirectories(DataPath("addons")).OrderBy(item => item, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(folder);
                JObject about = JObject.Parse(File.ReadAllText(Path.Combine(folder, "addon.json")));
                string zip = Path.Combine(folder, name + ".zip");
                object archive = null;
                List<object> files = null;
                long totalSize = 0;
                if (File.Exists(zip))
                {
                    totalSize = new FileInfo(zip).Length;
                    archive = new { DownloadUrl = FileUrl(Relative(zip)), Size = totalSize, MD5Hash = Hex(Md5(File.ReadAllBytes(zip))) };
                }
                else
                {
                    string filesFolder = Path.Combine(folder, "files");
                    files = new List<object>();
                    foreach (string file in Directory.GetFiles(filesFolder, "*", SearchOption.AllDirectories).OrderBy(item => item, StringComparer.Ordinal))
                    {
                        long size = new FileInfo(file).Length;
                        totalSize += size;
                        files.Add(new { DownloadUrl = FileUrl(Relative(file)), LocalTarget = "Interface/AddOns/" + name + "/" + Relative(file, filesFolder), Size = size, MD5Hash = Hex(Md5(File.ReadAllBytes(file))) });
                    }
                }

                addons.Add(new
                {
                    Name = name,
                    Version = (string)about["Version"],
                    Description = (string)about["Description"],
                    PictureUrl = (string)about["PictureUrl"],
                    Mandatory = (bool?)about["Mandatory"] ?? false,
                    TotalSize = totalSize,
                    Archive = archive,
                    Files = files
                });
            }

            return addons;
        }

        /// <summary>The file's bytes; one Range header (bytes=a-b or bytes=a-) gets 206 with Content-Range.</summary>
        private void SendFile(HttpListenerContext context, string relativePath)
        {
            HttpListenerResponse response = context.Response;
            string path = DataPath(relativePath);
            if (!path.StartsWith(dataFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
            {
                SendText(response, 404, "Not found");
                return;
            }

            byte[] bytes = File.ReadAllBytes(path);
            long start = 0;
            long end = bytes.Length - 1;
            string range = context.Request.Headers["Range"];
            if (!string.IsNullOrEmpty(range))
            {
                string[] bounds = range.Replace("bytes=", string.Empty).Split('-');
                start = long.Parse(bounds[0]);
                end = bounds[1].Length > 0 ? Math.Min(long.Parse(bounds[1]), bytes.Length - 1) : bytes.Length - 1;
                if (start > end)
                {
                    response.AddHeader("Content-Range", "bytes */" + bytes.Length);
                    SendText(response, 416, "Range not satisfiable");
                    return;
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + bytes.Length);
            }

            response.ContentType = "application/octet-stream";
            response.ContentLength64 = end - start + 1;
            response.OutputStream.Write(bytes, (int)start, (int)(end - start + 1));
            response.Close();
        }

        private static void SendJson(HttpListenerResponse response, object value)
        {
            Send(response, 200, "application/json", JsonConvert.SerializeObject(value));
        }

        private static void SendText(HttpListenerResponse response, int status, string text)
        {
            Send(response, status, "text/plain", text);
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType + "; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private string DataPath(string relativePath)
        {
            return Path.GetFullPath(Path.Combine(dataFolder, relativePath));
        }

        private string Relative(string path)
        {
            return Relative(path, dataFolder);
        }

        private static string Relative(string path, string folder)
        {
            return path.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
        }

        private string FileUrl(string relativePath)
        {
            return BaseUrl + "files/" + string.Join("/", relativePath.Split('/').Select(Uri.EscapeDataString));
        }

        private static byte[] Md5(byte[] data)
        {
            return Md5(data, 0, data.Length);
        }

        private static byte[] Md5(byte[] data, int offset, int count)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(data, offset, count);
            }
        }

        private static string Hex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>MD5 of the first 1 MiB followed by the last 1 MiB (files here are always larger than 2 MiB).</summary>
        private static string SampleHash(string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            byte[] sample = new byte[2 * SampleSize];
            Array.Copy(bytes, 0, sample, 0, SampleSize);
            Array.Copy(bytes, bytes.Length - SampleSize, sample, SampleSize, SampleSize);
            return Hex(Md5(sample));
        }

        private static string[] BlockHashes(string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            List<string> blocks = new List<string>();
            for (int offset = 0; offset < bytes.Length; offset += BlockSize)
            {
                blocks.Add(Convert.ToBase64String(Md5(bytes, offset, Math.Min(BlockSize, bytes.Length - offset))));
            }
            return blocks.ToArray();
        }
    }
}
