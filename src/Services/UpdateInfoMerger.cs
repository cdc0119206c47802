/*
 * Builds one update file list keyed by file name, in which a later source replaces an earlier
 * entry with the same name. MergeUpdateInfos does this for lists the caller already holds.
 * GetMergedUpdateInfoAsync downloads lists in a fixed order: the required base list, then an
 * optional custom-client list, then each enabled package list. It tags every file with its source,
 * download base URL and priority. DownloadUpdateInfoAsync turns any download or parse error into
 * null, so only a missing base list stops the merge.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Serialization;
using RemedyGate.Models;

namespace RemedyGate.Services
{
    /// <summary>
    /// 更新信息合并器
    /// </summary>
    public static class UpdateInfoMerger
    {
        /// <summary>
        /// 合并多个UpdateInfo
        /// </summary>
        public static UpdateInfo MergeUpdateInfos(params UpdateInfo[] infos)
        {
            // Null or empty input gives null, not an empty list.
            if (infos == null || infos.Length == 0)
                return null;

            // The version is taken from the last entry that is not null.
            var merged = new UpdateInfo
            {
                Version = infos.LastOrDefault(i => i != null)?.Version,
                Files = new List<UpdateFileMeta>()
            };

            // 使用字典去重，后面的覆盖前面的
            var fileDict = new Dictionary<string, UpdateFileMeta>();

            // Entries that are null or have null Files are skipped. Argument order decides which
            // entry wins: if two lists both contain "a.dll", the entry from the later list is
            // kept.
            foreach (var info in infos.Where(i => i?.Files != null))
            {
                foreach (var file in info.Files)
                {
                    // Indexer assignment overwrites a duplicate name instead of throwing.
                    fileDict[file.Name] = file;
                }
            }

            merged.Files.AddRange(fileDict.Values);
            return merged;
        }

        /// <summary>
        /// 获取合并后的更新列表
        /// </summary>
        public static async Task<UpdateInfo> GetMergedUpdateInfoAsync(
            ServerInfo server,
            ServerCore core,
            CustomClientOption customClient,
            List<CustomFilePackage> customFilePackages)
        {
            // Shared by all three stages and keyed by file name, so each later stage replaces
            // earlier entries. A package entry (priority 2) beats a custom client entry (priority
            // 1), which beats a base entry (priority 0). Among packages, the one later in the list
            // wins.
            var mergedFiles = new Dictionary<string, MergedUpdateFile>();

            // 1. 基础Core更新
            string baseUpdateUrl = server.GetFullUpdateUrl(core.BaseUpdateUrl);
            // The base list is required: a failed download fails the merge instead of returning
            // a partial list.
            var baseUpdateInfo = await DownloadUpdateInfoAsync(baseUpdateUrl)
                ?? throw new System.InvalidOperationException($"Base update list could not be loaded: {baseUpdateUrl}");

            if (baseUpdateInfo.Files != null)
            {
                // 计算下载基础URL (去掉 UpdateInfo.xml)
                string baseUrl = baseUpdateUrl.Replace("UpdateInfo.xml", "").TrimEnd('/');

                foreach (var file in baseUpdateInfo.Files)
                {
                    // The archive path is copied as given; it is resolved later against
                    // OriginalBaseUrl.
                    mergedFiles[file.Name] = new MergedUpdateFile
                    {
                        Name = file.Name,
                        Hash = file.Hash,
                        ArchiveFileName = file.ArchiveFileName,
                        SourceType = "Base",
                        SourceName = "Base",
                        OriginalBaseUrl = baseUrl,
                        ArchivePath = file.ArchiveFileName,
                        Priority = 0
                    };
                }
            }

            // 2. 自定义客户端更新(如果不是完整客户端)
            if (customClient != null && !customClient.IsOriginal && !string.IsNullOrEmpty(core.CustomClientsUrl))
            {
                // The list lives in a subfolder named after the client under the clients root; a
                // null result from the download is skipped silently.
                string customClientUrl = $"{core.CustomClientsUrl.TrimEnd('/')}/{customClient.Name}/UpdateInfo.xml";
                var customClientUpdateInfo = await DownloadUpdateInfoAsync(customClientUrl);

                if (customClientUpdateInfo?.Files != null)
                {
                    // Same folder as the list URL without the file name, built directly instead of
                    // by stripping.
                    string baseUrl = $"{core.CustomClientsUrl.TrimEnd('/')}/{customClient.Name}";

                    foreach (var file in customClientUpdateInfo.Files)
                    {
                        mergedFiles[file.Name] = new MergedUpdateFile
                        {
                            Name = file.Name,
                            Hash = file.Hash,
                            ArchiveFileName = file.ArchiveFileName,
                            SourceType = "CustomClient",
                            SourceName = customClient.Name,
                            OriginalBaseUrl = baseUrl,
                            ArchivePath = file.ArchiveFileName,
                            Priority = 1
                        };
                    }
                }
            }

            // 3. 自定义安装包更新
            if (customFilePackages != null)
            {
                // Disabled packages and packages without UpdateInfoUrl add nothing to the result.
                foreach (var package in customFilePackages.Where(p => p.IsEnabled))
                {
                    if (!string.IsNullOrEmpty(package.UpdateInfoUrl))
                    {
                        var packageUpdateInfo = await DownloadUpdateInfoAsync(package.UpdateInfoUrl);
                        if (packageUpdateInfo?.Files != null)
                        {
                            // Derived the same way as the base URL, so a package URL that does not
                            // end in UpdateInfo.xml is kept whole.
                            string baseUrl = package.UpdateInfoUrl.Replace("UpdateInfo.xml", "").TrimEnd('/');

                            foreach (var file in packageUpdateInfo.Files)
                            {
                                mergedFiles[file.Name] = new MergedUpdateFile
                                {
                                    Name = file.Name,
                                    Hash = file.Hash,
                                    ArchiveFileName = file.ArchiveFileName,
                                    SourceType = "CustomPackage",
                                    SourceName = package.Name,
                                    OriginalBaseUrl = baseUrl,
                                    ArchivePath = file.ArchiveFileName,
                                    Priority = 2
                                };
                            }
                        }
                    }
                }
            }

            // 转换为UpdateInfo
            return new UpdateInfo
            {
                Version = "Merged",
                Files = mergedFiles.Values.Cast<UpdateFileMeta>().ToList()
            };
        }

        /// <summary>
        /// 下载更新信息
        /// </summary>
        private static async Task<UpdateInfo?> DownloadUpdateInfoAsync(string url)
        {
            try
            {
                // A new client is created for each call with a 10-second timeout. A timeout raises
                // an exception, which the catch turns into null.
                using var httpClient = new HttpClient();
                httpClient.Timeout = System.TimeSpan.FromSeconds(10);

                // The tick suffix defeats caching; it joins an existing query string with "&".
                var content = await httpClient.GetStringAsync(url + (url.Contains('?') ? "&" : "?") + "t=" + System.DateTime.Now.Ticks);

                // Deserialize also throws on malformed XML, and that error ends in the same catch.
                var serializer = new XmlSerializer(typeof(UpdateInfo));
                using var reader = new StringReader(content);
                return (UpdateInfo?)serializer.Deserialize(reader);
            }
            catch
            {
                // Network, HTTP status, timeout and XML errors all collapse into null, so callers
                // cannot tell them apart.
                return null;
            }
        }
    }
}
