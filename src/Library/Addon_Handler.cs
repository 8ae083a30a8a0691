using System;
using System.IO.Compression;
using QuateRix.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuateRix.Library
{
    /// <summary>本地插件目录条目</summary>
    public class Local_Addon
    {
        /// <summary>插件文件夹完整路径</summary>
        public string FolderPath { get; set; }

        /// <summary>文件夹名（通常等于插件名）</summary>
        public string FolderName { get; set; }

        /// <summary>显示名</summary>
        public string Title { get; set; }

        /// <summary>版本</summary>
        public string Version { get; set; }

        /// <summary>插件目录总大小（字节）</summary>
        public long Size { get; set; }

        /// <summary>最后写入时间</summary>
        public DateTime LastWrite { get; set; }
    }

    /// <summary>
    /// 插件"安装印记"：记录刚装进去的那个包（名称、版本、压缩包 MD5 与大小、顶层文件夹）。
    /// </summary>
    public class Addon_Stamp
    {
        /// <summary>插件（目录）名</summary>
        [JsonProperty("Name")]
        public string Name { get; set; }

        /// <summary>manifest 里记录的插件版本</summary>
        [JsonProperty("Version")]
        public string Version { get; set; }

        /// <summary>整包下载时记录的压缩包 MD5（逐文件下载时为空）</summary>
        [JsonProperty("ArchiveMD5")]
        public string ArchiveMD5 { get; set; }

        /// <summary>整包下载时记录的 .zip 字节大小（逐文件模式为 0）</summary>
        [JsonProperty("ArchiveSize")]
        public long ArchiveSize { get; set; }

        /// <summary>印记的写入时间（UTC）</summary>
        [JsonProperty("InstalledAtUtc")]
        public string InstalledAtUtc { get; set; }

        /// <summary>本次压缩包解出的顶层文件夹</summary>
        [JsonProperty("Folders")]
        public string[] Folders { get; set; }
    }
}
