/*
 * Keeps a local client folder in step with remote UpdateInfo XML manifests: it downloads the
 * manifests, compares each listed file's hash with the copy on disk, and downloads the zip
 * archives that hold files which are missing or differ. CheckForUpdates and PerformUpdate both get
 * their file list from UpdateInfoMerger, which combines the base, custom-client and custom-file
 * sources. PerformUpdate groups the stale files by source and archive and passes each group to
 * DownloadAndUpdateArchive. That method streams the archive to a temp file through
 * DownloadFileWithProgress, extracts the wanted entries with ExtractZipArchive, and re-hashes
 * every result. One shared HttpClient serves most requests, and progress goes out both through
 * IProgress arguments and through the class's events.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Xml.Serialization;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using RemedyGate.Models;

namespace RemedyGate.Services
{
    /// <summary>
    /// The server, core and client choices are passed into each public operation instead of being
    /// stored, so the only state shared between calls is the HTTP client and the base folder.
    /// </summary>
    public class UpdateService
    {
        /// <summary>
        /// Used by every request except those in DownloadUpdateInfoAsync, which builds its own
        /// short-lived client. The 30-minute timeout set in the constructor applies to HEAD probes
        /// and manifest fetches as well as archive downloads.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// The value of server.GetFullFolderName() is joined onto this root. It comes from the app
        /// domain's base directory, so client folders are resolved next to the executable and not
        /// against the current working directory.
        /// </summary>
        private readonly string _appBasePath;
        /// <summary>
        /// Raised for every chunk written by DownloadFileWithProgress, even when the server sends
        /// no Content-Length; in that case the percentage is 0.
        /// </summary>
        public event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;
        /// <summary>
        /// Carries readable messages from DownloadUpdateInfo failures and from each step of
        /// DownloadAndUpdateFile.
        /// </summary>
        public event EventHandler<string> StatusChanged;
        /// <summary>
        /// Raised only by CheckForUpdates, when it fails with an exception other than cancellation.
        /// That method still returns false, so this event is how a caller tells a failed check
        /// apart from an up-to-date one.
        /// </summary>
        public event EventHandler<string> UpdateCheckFailed;
        /// <summary>
        /// Receives every message that CheckForUpdates passes to its progress callback, because
        /// that method chains OnCheckProgressChanged onto the callback.
        /// </summary>
        public event EventHandler<string> CheckProgressChanged;

        public UpdateService()
        {
            // One client per service instance, reused across all calls of that instance.
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromMinutes(30);
            _appBasePath = AppDomain.CurrentDomain.BaseDirectory;
        }

        #region Main Update Methods

        /// <summary>
        /// Returns true when at least one file in the merged manifest is missing or has a different
        /// local hash, or when the client folder does not exist. Returns false when every file
        /// matches, when the merged list is null or empty, when the check is cancelled, and on any
        /// other exception. The cancellation token is honoured only inside the comparison loop, not
        /// while the merged info is being fetched.
        /// </summary>
        public async Task<bool> CheckForUpdates(ServerInfo server, ServerCore core,
            CustomClientOption customClient, List<CustomFilePackage> customFilePackages, 
            Action<string> progressCallback = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // Delegate combination: if the caller passed null, the result is just
            // OnCheckProgressChanged. So the callback is never null after this line, and every
            // message also reaches the CheckProgressChanged event.
            progressCallback += OnCheckProgressChanged;
            try
            {
                // Используем UpdateInfoMerger для получения объединенной информации
                progressCallback?.Invoke("Merging update information...");
                var mergedInfo = await UpdateInfoMerger.GetMergedUpdateInfoAsync(server, core, customClient, customFilePackages);

                Logger.Log("=== MERGED UPDATE INFO ===");
                Logger.Log($"Total files in merged list: {mergedInfo?.Files?.Count ?? 0}");

                // Логируем источники файлов
                if (mergedInfo?.Files != null)
                {
                    // The grouping by "SourceType/SourceName" is used only for logging. Cast
                    // throws InvalidCastException for any entry that is not a MergedUpdateFile,
                    // and the general catch below turns that into a failed check.
                    var sources = mergedInfo.Files.Cast<MergedUpdateFile>()
                        .GroupBy(f => f.SourceType + "/" + f.SourceName)
                        .ToList();

                    foreach (var source in sources)
                    {
                        Logger.Log($"Source {source.Key}: {source.Count()} files");
                        // Покажем первые 5 файлов из каждого источника
                        foreach (var file in source.Take(5))
                        {
                            Logger.Log($"  - {file.Name}: {file.Hash}");
                        }
                        // At most five names are shown per source; for example, a source with 12
                        // files logs 5 names and then "... and 7 more files".
                        if (source.Count() > 5)
                            Logger.Log($"  ... and {source.Count() - 5} more files");
                    }
                }

                // This check runs after the logging block, which guards itself with
                // null-conditional access. An empty merged list counts as nothing to update, not
                // as an error.
                if (mergedInfo == null || mergedInfo.Files == null || !mergedInfo.Files.Any())
                {
                    progressCallback?.Invoke("No update information available");
                    return false;
                }

                // Counts distinct SourceType values only, while the log above grouped by type and
                // name. Two packages of the same type therefore count as one source here.
                Logger.Log($"Merged info contains {mergedInfo.Files.Count} files from {mergedInfo.Files.Cast<MergedUpdateFile>().GroupBy(f => f.SourceType).Count()} sources");
                progressCallback?.Invoke($"Checking {mergedInfo.Files.Count} files...");

                // Проверяем локальную папку
                string localFolder = Path.Combine(_appBasePath, server.GetFullFolderName());
                // A missing folder ends the check early: every file would be missing, so there is
                // no point hashing.
                if (!Directory.Exists(localFolder))
                {
                    progressCallback?.Invoke("Client folder not found - full download required");
                    return true;
                }

                // Сравниваем файлы
                int totalFiles = mergedInfo.Files.Count;
                int checkedFiles = 0;
                int missingFiles = 0;
                int outdatedFiles = 0;

                foreach (MergedUpdateFile mergedFile in mergedInfo.Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    checkedFiles++;

                    // Обновляем прогресс каждые 10 файлов
                    if (checkedFiles % 10 == 0 || checkedFiles == totalFiles)
                    {
                        // The last file is always reported as well, so 25 files produce messages
                        // at 10, 20 and 25.
                        progressCallback?.Invoke($"Checking file {checkedFiles}/{totalFiles}...");
                    }

                    // Manifest names use forward slashes, which are converted to the platform
                    // separator before joining.
                    string localFilePath = Path.Combine(localFolder, mergedFile.Name.Replace('/', Path.DirectorySeparatorChar));

                    // Missing files are counted and skipped without hashing. The loop keeps going,
                    // so the final message gives complete counts instead of stopping at the first
                    // difference.
                    if (!File.Exists(localFilePath))
                    {
                        Logger.Log($"Missing: {mergedFile.Name} (Source: {mergedFile.SourceType}/{mergedFile.SourceName})");
                        missingFiles++;
                        continue;
                    }

                    // Hashing exceptions are not caught per file here. An unreadable file ends the
                    // whole check through the outer catch, which returns false.
                    string localHash = await CalculateFileHash32(localFilePath);
                    // The comparison ignores case, so a manifest hash in upper or lower case still
                    // matches.
                    if (!string.Equals(localHash, mergedFile.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Log($"Outdated: {mergedFile.Name} (Source: {mergedFile.SourceType}/{mergedFile.SourceName})");
                        Logger.Log($"  Local hash: {localHash}");
                        Logger.Log($"  Expected hash: {mergedFile.Hash}");
                        outdatedFiles++;
                    }
                }

                // Результат
                if (missingFiles > 0 || outdatedFiles > 0)
                {
                    string message = "";
                    if (missingFiles > 0) message += $"{missingFiles} missing";
                    // Builds text such as "3 missing, 2 outdated", "3 missing" or "2 outdated";
                    // the comma is added only when the missing part is already present.
                    if (outdatedFiles > 0) message += (string.IsNullOrEmpty(message) ? "" : ", ") + $"{outdatedFiles} outdated";

                    progressCallback?.Invoke($"Updates needed: {message}");
                    Logger.Log($"Update check result: NEEDS UPDATE ({message})");
                    return true;
                }

                progressCallback?.Invoke($"All {totalFiles} files are up to date");
                Logger.Log($"Update check result: UP TO DATE");
                return false;
            }
            catch (OperationCanceledException)
            {
                // Cancellation gives false, like "no update needed", instead of being rethrown,
                // and UpdateCheckFailed is not raised.
                progressCallback?.Invoke("Update check cancelled");
                Logger.Log("Update check cancelled by user");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log($"CheckForUpdates error: {ex.Message}");
                progressCallback?.Invoke($"Check failed: {ex.Message}");
                // Other errors are logged, sent to the callback and raised through
                // UpdateCheckFailed before the method returns false.
                OnUpdateCheckFailed(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Downloads every file listed in the manifest at CustomFilesUrl/clientName/UpdateInfo.xml
        /// into targetFolder, without comparing local hashes first. Each file triggers its own
        /// archive download through DownloadAndUpdateFile. Failures, including cancellation, are
        /// logged and rethrown.
        /// </summary>
        public async Task DownloadCustomFiles(ServerCore core, string clientName, string targetFolder,
            IProgress<double> progress, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                Logger.Log($"DownloadCustomFiles: core={core.Name}, client={clientName}");

                // Берем CustomFilesUrl из core (рабочая папка)
                string baseUrl = core.CustomFilesUrl?.TrimEnd('/');
                // TrimEnd turns a URL made only of slashes into "", and a null CustomFilesUrl
                // stays null; both cases stop here with an exception.
                if (string.IsNullOrEmpty(baseUrl))
                {
                    throw new InvalidOperationException($"CustomFilesUrl is not configured for core {core.Name}");
                }

                // The ticks value keeps caches from serving an old manifest. DownloadUpdateInfo
                // appends a second t parameter with "&", because this URL already contains '?'.
                string customFilesUrl = $"{baseUrl}/{clientName}/UpdateInfo.xml?t={DateTime.Now.Ticks}";
                Logger.Log($"Custom files URL: {customFilesUrl}");

                // Проверяем доступность
                bool isAvailable = await CheckUrlAvailability(customFilesUrl);
                if (!isAvailable)
                {
                    throw new InvalidOperationException($"Custom files not available for '{clientName}' at {customFilesUrl}");
                }

                // Скачиваем UpdateInfo
                var updateInfo = await DownloadUpdateInfo(customFilesUrl);
                // Null here also covers a network or XML parse failure inside DownloadUpdateInfo,
                // which reports through StatusChanged before returning null.
                if (updateInfo == null || updateInfo.Files == null || !updateInfo.Files.Any())
                {
                    throw new InvalidOperationException($"No files found in UpdateInfo for {clientName}");
                }

                // Скачиваем файлы
                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                int totalFiles = updateInfo.Files.Count;
                int processedFiles = 0;

                // Archives are resolved in the client's folder, the same place as the manifest,
                // without the cache-busting suffix.
                string baseDownloadUrl = $"{baseUrl}/{clientName}";

                foreach (UpdateFileMeta fileMeta in updateInfo.Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // When several files share one archive, that archive is downloaded once for
                    // each of those files.
                    await DownloadAndUpdateFile(baseDownloadUrl, fileMeta, targetFolder,
                        progress, cancellationToken);

                    processedFiles++;
                    // The same progress object also receives byte percentages for each archive
                    // from DownloadFileWithProgress, so the reported value rises and falls. With 4
                    // files the overall values are 25, 50, 75 and 100, with the next archive's
                    // byte percentages in between.
                    double overallProgress = (processedFiles * 100.0) / totalFiles;
                    progress?.Report(overallProgress);
                }

                Logger.Log($"Custom files for '{clientName}' downloaded successfully!");
            }
            catch (OperationCanceledException)
            {
                Logger.Log($"Download of '{clientName}' cancelled by user");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to download custom files for '{clientName}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Installs the files of a non-original custom client into the server's client folder,
        /// grouping the manifest by archive so each archive is fetched once. Unlike PerformUpdate
        /// it does not compare local hashes, so every listed file is replaced. A null or original
        /// client makes this a no-op.
        /// </summary>
        public async Task DownloadCustomClientOnly(ServerInfo server, ServerCore core,
            CustomClientOption customClient, IProgress<double> progress,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (customClient == null || customClient.IsOriginal)
                return;

            try
            {
                Logger.Log($"=== DOWNLOAD CUSTOM CLIENT ONLY: {customClient.Name} ===");

                // Получаем информацию о кастомном клиенте
                string baseUrl = core.CustomClientsUrl.TrimEnd('/');
                string customClientUrl = $"{baseUrl}/{customClient.Name}/UpdateInfo.xml";

                Logger.Log($"Custom client URL: {customClientUrl}");

                // The static helper uses its own client with a 10-second timeout and swallows all
                // errors, so any failure arrives here as null.
                var updateInfo = await DownloadUpdateInfoAsync(customClientUrl);
                if (updateInfo == null)
                {
                    throw new InvalidOperationException($"Custom client info not found at: {customClientUrl}");
                }

                // Скачиваем файлы
                string targetFolder = Path.Combine(_appBasePath, server.GetFullFolderName());
                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                int totalFiles = updateInfo.Files.Count;
                int processedFiles = 0;

                // Группируем файлы по архивам
                var archives = updateInfo.Files.GroupBy(f => f.ArchiveFileName).ToList();

                foreach (var archiveGroup in archives)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // URL архива в custom client папке
                    string archiveUrl = $"{baseUrl}/{customClient.Name}/{archiveGroup.Key}";

                    Logger.Log($"Downloading archive: {archiveGroup.Key} ({archiveGroup.Count()} files) from {archiveUrl}");

                    await DownloadAndUpdateArchive(archiveUrl, targetFolder, archiveGroup.ToList(),
                        progress, cancellationToken);

                    // Progress counts files, not archives, so an archive with more files moves the
                    // bar further. Archives of 6 and 4 files out of 10 report 60 and then 100.
                    processedFiles += archiveGroup.Count();

                    if (progress != null)
                    {
                        double overallProgress = (processedFiles * 100.0) / totalFiles;
                        progress.Report(overallProgress);
                    }

                    Logger.Log($"Progress: {processedFiles}/{totalFiles} files processed");
                }

                Logger.Log($"Custom client '{customClient.Name}' downloaded successfully!");
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to download custom client: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Probes the enabled packages in list order with HEAD requests and returns the first
        /// archive URL that answers with success, or null if none does. The base folder is found by
        /// removing "UpdateInfo.xml" from the package URL, so a URL ending in /pkg/UpdateInfo.xml
        /// gives a folder ending in /pkg. Packages with no URL are skipped.
        /// </summary>
        public async Task<string> FindArchiveUrlForCustomFiles(string archiveName, List<CustomFilePackage> customFilePackages)
        {
            if (customFilePackages == null || !customFilePackages.Any())
                return null;

            foreach (var package in customFilePackages.Where(p => p.IsEnabled))
            {
                string baseUrl = package.UpdateInfoUrl?.Replace("UpdateInfo.xml", "").TrimEnd('/');
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    string archiveUrl = $"{baseUrl}/{archiveName}";
                    if (await CheckUrlExists(archiveUrl))
                    {
                        Logger.Log($"Found archive in custom files: {archiveUrl}");
                        return archiveUrl;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Starts from the main files and lets each custom file replace the entry with the same
        /// Name (exact, case-sensitive match), so custom entries win. A replaced entry loses its
        /// position and the custom entry is appended at the end. If two custom files share a name,
        /// the later one replaces the earlier. Either manifest may be null.
        /// </summary>
        private List<UpdateFileMeta> MergeUpdateInfos(UpdateInfo main, UpdateInfo custom)
        {
            var mergedFiles = new List<UpdateFileMeta>();

            if (main?.Files != null)
                mergedFiles.AddRange(main.Files);

            if (custom?.Files != null)
            {
                foreach (var customFile in custom.Files)
                {
                    // Удаляем дубликаты из основного списка
                    var existing = mergedFiles.FirstOrDefault(f => f.Name == customFile.Name);
                    if (existing != null)
                        mergedFiles.Remove(existing);

                    mergedFiles.Add(customFile);
                }
            }

            return mergedFiles;
        }

        /// <summary>
        /// Brings the client folder up to date with the merged manifest in three steps: find files
        /// that are missing or differ, group them by source and archive, then download and verify
        /// each group. Errors, including cancellation, are logged and rethrown. If nothing differs,
        /// it returns without downloading any archive.
        /// </summary>
        public async Task PerformUpdate(ServerInfo server, ServerCore core,
            CustomClientOption customClient, List<CustomFilePackage> customFilePackages,
            IProgress<double> progress, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                Logger.Log("=== PERFORM UPDATE ===");

                // Используем merged информацию из менеджера
                var mergedInfo = await UpdateInfoMerger.GetMergedUpdateInfoAsync(
                    server, core, customClient, customFilePackages);

                // Unlike in CheckForUpdates, an empty file list is allowed here; it leads to the
                // early return below.
                if (mergedInfo == null || mergedInfo.Files == null)
                {
                    throw new InvalidOperationException("No update information available");
                }

                string targetFolder = Path.Combine(_appBasePath, server.GetFullFolderName());
                if (!Directory.Exists(targetFolder))
                    Directory.CreateDirectory(targetFolder);

                // ШАГ 1: ВСЕГДА проверяем какие файлы нужно реально обновить
                var filesNeedingUpdate = new List<MergedUpdateFile>();

                // The cancellation token is not checked during this scan; it is first honoured in
                // the download loop.
                foreach (MergedUpdateFile file in mergedInfo.Files)
                {
                    string localPath = Path.Combine(targetFolder, file.Name.Replace('/', Path.DirectorySeparatorChar));

                    if (!File.Exists(localPath))
                    {
                        // Файл отсутствует
                        filesNeedingUpdate.Add(file);
                    }
                    else
                    {
                        try
                        {
                            string localHash = await CalculateFileHash32(localPath);
                            bool hashesDiffer = !string.Equals(localHash, file.Hash, StringComparison.OrdinalIgnoreCase);

                            if (hashesDiffer)
                            {
                                filesNeedingUpdate.Add(file);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log($"Cannot check hash for {file.Name}: {ex.Message}");
                            // A file whose hash cannot be computed, for example because it is
                            // locked or unreadable, is treated as stale. It is downloaded again
                            // instead of aborting the update.
                            filesNeedingUpdate.Add(file);
                        }
                    }
                }

                // Если все файлы актуальны - выходим
                if (!filesNeedingUpdate.Any())
                {
                    Logger.Log("All files are up to date, nothing to download");
                    return;
                }

                Logger.Log($"Found {filesNeedingUpdate.Count} files needing update out of {mergedInfo.Files.Count} total");

                // ШАГ 2: Группируем только файлы с отличающимися хешами
                var groupedByArchive = filesNeedingUpdate
                    .GroupBy(f => new {
                        SourceType = f.SourceType,
                        SourceName = f.SourceName,
                        BaseUrl = f.OriginalBaseUrl,
                        ArchiveFileName = f.ArchiveFileName
                    })
                    .ToList();

                // The denominator counts only the stale files. With 3 stale files out of 500
                // listed, in groups of one file each, the reported values are 33.3, 66.7 and 100.
                int totalFiles = filesNeedingUpdate.Count;
                int processedFiles = 0;

                // ШАГ 3: Скачиваем только необходимые файлы
                foreach (var archiveGroup in groupedByArchive)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The group key includes the source and base URL, so two sources with the same
                    // archive file name still download from their own locations. The URL is
                    // BaseUrl, a slash and the archive name, with no trimming.
                    string archiveUrl = $"{archiveGroup.Key.BaseUrl}/{archiveGroup.Key.ArchiveFileName}";
                    var files = archiveGroup.ToList();

                    Logger.Log($"Downloading from {archiveGroup.Key.SourceType}/{archiveGroup.Key.SourceName}: {archiveGroup.Key.ArchiveFileName} ({files.Count} files)");

                    // Cast back to the base type; DownloadAndUpdateArchive reads only Name and
                    // Hash from each entry.
                    await DownloadAndUpdateArchive(archiveUrl, targetFolder,
                        files.Cast<UpdateFileMeta>().ToList(),
                        progress, cancellationToken);

                    processedFiles += files.Count;
                    if (progress != null)
                    {
                        double overallProgress = (processedFiles * 100.0) / totalFiles;
                        progress.Report(overallProgress);
                    }

                    Logger.Log($"Progress: {processedFiles}/{totalFiles} files processed");
                }

                Logger.Log($"Update completed! Updated {processedFiles} files");
            }
            catch (Exception ex)
            {
                Logger.Log($"Update failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Picks the URL to fetch an archive from, in this order: an enabled custom-file package,
        /// then a non-original custom client, then the server's base update folder. A custom source
        /// wins only if its HEAD probe succeeds and its own manifest lists fileMeta.Name with
        /// exactly the same Hash string (case-sensitive ==). The fallback is returned without a
        /// probe, so the result is never null.
        /// </summary>
        private async Task<string> DetermineArchiveSource(
            string archiveName,
            UpdateFileMeta fileMeta,
            ServerInfo server,
            ServerCore core,
            CustomClientOption customClient,
            List<CustomFilePackage> customFilePackages,
            UpdateInfo mergedInfo)
        {
            // 1. Проверяем, есть ли файл в кастомных файлах (оверлей)
            // Кастомные файлы имеют наибольший приоритет
            if (customFilePackages != null)
            {
                foreach (var package in customFilePackages.Where(p => p.IsEnabled))
                {
                    string baseUrl = package.UpdateInfoUrl?.Replace("UpdateInfo.xml", "").TrimEnd('/');
                    if (!string.IsNullOrEmpty(baseUrl))
                    {
                        string testUrl = $"{baseUrl}/{archiveName}";
                        if (await CheckUrlExists(testUrl))
                        {
                            // Дополнительная проверка: файл из этого пакета должен быть в его UpdateInfo
                            var packageInfo = await DownloadUpdateInfoAsync(package.UpdateInfoUrl);
                            if (packageInfo?.Files != null)
                            {
                                var fileInPackage = packageInfo.Files.FirstOrDefault(f => f.Name == fileMeta.Name);
                                if (fileInPackage != null && fileInPackage.Hash == fileMeta.Hash)
                                {
                                    Logger.Log($"✓ Archive from custom files (hash matches)");
                                    return testUrl;
                                }
                            }
                        }
                    }
                }
            }

            // 2. Проверяем кастомный клиент (если выбран и не Original)
            if (customClient != null && !customClient.IsOriginal && !string.IsNullOrEmpty(core.CustomClientsUrl))
            {
                // Uses the same CustomClientsUrl/name/archive layout as DownloadCustomClientOnly.
                string baseUrl = core.CustomClientsUrl.TrimEnd('/');
                string testUrl = $"{baseUrl}/{customClient.Name}/{archiveName}";
                if (await CheckUrlExists(testUrl))
                {
                    // Проверяем что файл есть в UpdateInfo этого клиента
                    var customClientInfo = await DownloadUpdateInfoAsync($"{baseUrl}/{customClient.Name}/UpdateInfo.xml");
                    if (customClientInfo?.Files != null)
                    {
                        var fileInClient = customClientInfo.Files.FirstOrDefault(f => f.Name == fileMeta.Name);
                        if (fileInClient != null && fileInClient.Hash == fileMeta.Hash)
                        {
                            Logger.Log($"✓ Archive from custom client (hash matches)");
                            return testUrl;
                        }
                    }
                }
            }

            // 3. По умолчанию - из основного UpdateInfoUrl сервера
            string defaultArchiveUrl = server.GetFullUpdateUrl(core.BaseUpdateUrl)
                .Replace("UpdateInfo.xml", "")
                .TrimEnd('/') + "/" + archiveName;

            // The default folder is the server's full update URL with "UpdateInfo.xml" removed,
            // and it is used without a probe.
            Logger.Log($"✓ Archive from base client (default)");
            return defaultArchiveUrl;
        }

        /// <summary>
        /// Downloads one archive, extracts the listed files into targetFolder, then re-hashes each
        /// one. Extraction only logs entries it cannot find, so a missing file surfaces here as
        /// FileNotFoundException. The first missing or mismatched file throws and leaves the files
        /// already extracted in place. The temp archive is deleted whether or not the update
        /// succeeds.
        /// </summary>
        public async Task DownloadAndUpdateArchive(string archiveUrl, string targetFolder,
            List<UpdateFileMeta> filesInArchive, IProgress<double> progress,
            System.Threading.CancellationToken cancellationToken)
        {
            // GetTempFileName creates an empty file; DownloadFileWithProgress opens it with
            // FileMode.Create, which truncates and overwrites it.
            string tempArchivePath = Path.GetTempFileName();

            try
            {
                // Скачиваем архив
                await DownloadFileWithProgress(archiveUrl, tempArchivePath, progress, cancellationToken);

                Logger.Log($"Archive downloaded: {tempArchivePath}, size: {new FileInfo(tempArchivePath).Length} bytes");

                // Распаковываем архив с переименованием файлов
                await ExtractZipArchive(tempArchivePath, targetFolder, filesInArchive, cancellationToken);

                // Проверяем что файлы действительно созданы
                foreach (var fileMeta in filesInArchive)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // For names that stay inside the folder, this is the same path that
                    // ExtractZipArchive wrote to through GetPathInsideFolder.
                    string finalFilePath = Path.Combine(targetFolder, fileMeta.Name.Replace('/', Path.DirectorySeparatorChar));

                    if (File.Exists(finalFilePath))
                    {
                        string actualHash = await CalculateFileHash32(finalFilePath);
                        if (!string.Equals(actualHash, fileMeta.Hash, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException(
                                $"Hash mismatch for {fileMeta.Name}. Expected: {fileMeta.Hash}, Got: {actualHash}");
                        }
                        Logger.Log($"✓ File verified: {fileMeta.Name}");
                    }
                    else
                    {
                        throw new FileNotFoundException($"File not found after extraction: {fileMeta.Name}");
                    }
                }
            }
            finally
            {
                // Runs even after exceptions or cancellation, so a failed attempt does not leave
                // its archive in the temp folder.
                if (File.Exists(tempArchivePath))
                {
                    File.Delete(tempArchivePath);
                    Logger.Log($"Cleaned up temp archive: {tempArchivePath}");
                }
            }
        }

        /// <summary>
        /// Like DetermineArchiveSource, but decides by reachability alone and checks no hashes. It
        /// returns the first URL whose HEAD probe succeeds, trying enabled packages first, then
        /// CustomFilesUrl/clientName (not CustomClientsUrl), then the base folder and its files and
        /// archives subfolders. It returns null when none answers.
        /// </summary>
        private async Task<string> FindArchiveUrl(string archiveName, ServerInfo server,
            ServerCore core, CustomClientOption customClient, List<CustomFilePackage> customFilePackages)
        {
            // 1. Проверяем кастомные файлы (UpdateInfoUrl пакетов)
            if (customFilePackages != null && customFilePackages.Any())
            {
                foreach (var package in customFilePackages.Where(p => p.IsEnabled))
                {
                    string baseUrl = package.UpdateInfoUrl?.Replace("UpdateInfo.xml", "").TrimEnd('/');
                    if (!string.IsNullOrEmpty(baseUrl))
                    {
                        string archiveUrl = $"{baseUrl}/{archiveName}";
                        if (await CheckUrlExists(archiveUrl))
                        {
                            Logger.Log($"Found archive in custom files: {archiveUrl}");
                            return archiveUrl;
                        }
                    }
                }
            }

            // 2. Проверяем кастомный клиент (CustomFilesUrl от core)
            if (customClient != null && !customClient.IsOriginal && !string.IsNullOrEmpty(core.CustomFilesUrl))
            {
                string baseUrl = core.CustomFilesUrl.TrimEnd('/');
                string archiveUrl = $"{baseUrl}/{customClient.Name}/{archiveName}";
                if (await CheckUrlExists(archiveUrl))
                {
                    Logger.Log($"Found archive in custom client: {archiveUrl}");
                    return archiveUrl;
                }
            }

            // 3. Проверяем основной архив (BaseUpdateUrl от core)
            string serverUrl = server.GetFullUpdateUrl(core.BaseUpdateUrl);
            string baseArchiveUrl = serverUrl.Replace("UpdateInfo.xml", "").TrimEnd('/');

            // Пробуем разные папки для архивов
            string[] possibleFolders = new[] { baseArchiveUrl, $"{baseArchiveUrl}/files", $"{baseArchiveUrl}/archives" };
            foreach (var folder in possibleFolders)
            {
                string archiveUrl = $"{folder}/{archiveName}";
                if (await CheckUrlExists(archiveUrl))
                {
                    Logger.Log($"Found archive in base client: {archiveUrl}");
                    return archiveUrl;
                }
            }

            Logger.Log($"Warning: Cannot find source for archive {archiveName}");
            return null;
        }

        /// <summary>
        /// Any exception, including timeouts and malformed URLs, gives false. A server that rejects
        /// HEAD also gives false, since only the response status decides.
        /// </summary>
        private async Task<bool> CheckUrlExists(string url)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, url);
                var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Target of the delegate chained in CheckForUpdates. It is virtual, so a subclass can
        /// observe check messages without subscribing.
        /// </summary>
        protected virtual void OnCheckProgressChanged(string progress)
        {
            CheckProgressChanged?.Invoke(this, progress);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Public twin of CheckUrlExists with the same HEAD-based rule; DownloadCustomFiles uses it
        /// to probe the manifest before downloading.
        /// </summary>
        public async Task<bool> CheckUrlAvailability(string url)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Head, url))
                {
                    var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches a manifest through the shared client and deserializes it. The cache-busting t
        /// parameter is joined with '&amp;' or '?' depending on whether the URL already has a
        /// query. Any failure, whether network, HTTP status or XML, is reported through
        /// StatusChanged and gives null instead of an exception.
        /// </summary>
        private async Task<UpdateInfo> DownloadUpdateInfo(string url)
        {
            try
            {
                string content = await _httpClient.GetStringAsync(url + (url.Contains('?') ? "&" : "?") + "t=" + DateTime.Now.Ticks);
                using (StringReader reader = new StringReader(content))
                {
                    // XmlSerializer maps the document onto UpdateInfo. Unknown elements are
                    // ignored, and a root element that does not match throws; the catch below
                    // handles that.
                    XmlSerializer serializer = new XmlSerializer(typeof(UpdateInfo));
                    return (UpdateInfo)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Failed to download update info: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Answers the same question as CheckForUpdates for a single manifest, but stops at the
        /// first missing or differing file and reports every file it checks, not every tenth. An
        /// absent folder means a full download is needed. Hashing exceptions propagate to the
        /// caller.
        /// </summary>
        private async Task<bool> AreUpdatesRequired(UpdateInfo remoteInfo, string localFolder, Action<string> progressCallback, System.Threading.CancellationToken cancellationToken)
        {
            if (!Directory.Exists(localFolder))
            {
                progressCallback?.Invoke("Client folder not found - full download required");
                return true;
            }

            // Сравниваем файлы
            int totalFiles = remoteInfo.Files.Count;
            int checkedFiles = 0;

            foreach (UpdateFileMeta remoteFile in remoteInfo.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                checkedFiles++;
                progressCallback?.Invoke($"Checking file {checkedFiles}/{totalFiles}...");

                string localFilePath = Path.Combine(localFolder, remoteFile.Name.Replace('/', Path.DirectorySeparatorChar));

                if (!File.Exists(localFilePath))
                {
                    progressCallback?.Invoke($"Missing: {remoteFile.Name}");
                    return true;
                }

                string localHash = await CalculateFileHash32(localFilePath);
                if (!string.Equals(localHash, remoteFile.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    progressCallback?.Invoke($"Outdated: {remoteFile.Name}");
                    return true;
                }
            }

            progressCallback?.Invoke($"All {totalFiles} files are up to date");
            return false;
        }

        #endregion

        #region Download and Extract Methods

        /// <summary>
        /// Updates one file: downloads its archive to a uniquely named temp zip, extracts only that
        /// file, and verifies its hash. The destination is resolved through GetPathInsideFolder
        /// before any download, so a name that leads outside targetFolder throws before any network
        /// traffic.
        /// </summary>
        private async Task DownloadAndUpdateFile(string baseUrl, UpdateFileMeta fileMeta,
            string targetFolder, IProgress<double> progress, System.Threading.CancellationToken cancellationToken = default)
        {
            string archiveUrl = $"{baseUrl}/{fileMeta.ArchiveFileName}";
            // A GUID name keeps this temp file from colliding with other downloads running at the
            // same time in the temp folder.
            string tempArchivePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".zip");
            string finalFilePath = GetPathInsideFolder(targetFolder, fileMeta.Name);

            try
            {
                OnStatusChanged($"Downloading {fileMeta.ArchiveFileName}...");

                // Скачиваем архив
                await DownloadFileWithProgress(archiveUrl, tempArchivePath, progress, cancellationToken);

                OnStatusChanged($"Extracting {fileMeta.Name}...");

                // Создаем директорию если нужно
                string directory = Path.GetDirectoryName(finalFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Распаковываем архив
                await ExtractZipArchive(tempArchivePath, targetFolder, new List<UpdateFileMeta> { fileMeta }, cancellationToken);

                // Проверяем что файл существует в правильном месте
                if (!File.Exists(finalFilePath))
                {
                    // Пробуем найти файл по имени без пути
                    string fileName = Path.GetFileName(fileMeta.Name);
                    // ExtractZipArchive writes to the same path as finalFilePath, so this branch
                    // runs only when the archive had no matching entry. A file with the same bare
                    // name at the folder root, if one exists, is moved into place and must still
                    // pass the hash check below.
                    string possiblePath = Path.Combine(targetFolder, fileName);

                    if (File.Exists(possiblePath))
                    {
                        // Перемещаем в правильное место
                        File.Move(possiblePath, finalFilePath);
                    }
                    else
                    {
                        throw new FileNotFoundException($"File {fileMeta.Name} was not extracted to expected location: {finalFilePath}");
                    }
                }

                // ПРОВЕРЯЕМ ХЭШ ФАЙЛА
                string actualHash = await CalculateFileHash32(finalFilePath);
                // A mismatch throws after the new file has already been written, so that file
                // stays on disk; only the temp archive is removed.
                if (!string.Equals(actualHash, fileMeta.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Hash mismatch for {fileMeta.Name}.\n" +
                        $"Expected (CRC32): {fileMeta.Hash}\n" +
                        $"Got (CRC32): {actualHash}\n" +
                        $"File: {finalFilePath}");
                }

                OnStatusChanged($"Updated {fileMeta.Name} successfully");
            }
            finally
            {
                // Удаляем временный архив
                if (File.Exists(tempArchivePath))
                    File.Delete(tempArchivePath);
            }
        }

        /// <summary>
        /// Streams the response to destinationPath in 8 KB chunks and reports progress after each
        /// chunk. ResponseHeadersRead makes the body read as it arrives instead of being buffered
        /// whole in memory. The URL always gets "?t=" plus ticks appended.
        /// </summary>
        private async Task DownloadFileWithProgress(string url, string destinationPath, IProgress<double> progress,
            System.Threading.CancellationToken cancellationToken = default)
        {
            using (HttpResponseMessage response = await _httpClient.GetAsync(url + "?t=" + DateTime.Now.Ticks, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            using (FileStream fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The file stream is opened before the status check, so a failed request still
                // leaves an empty or truncated file at destinationPath. The callers in this class
                // delete their temp paths in finally blocks.
                response.EnsureSuccessStatusCode();

                // -1 marks an unknown length. In that case the IProgress is never called and the
                // event reports 0 percent.
                long totalBytes = response.Content.Headers.ContentLength ?? -1;
                long bytesRead = 0;
                byte[] buffer = new byte[8192];

                using (Stream stream = await response.Content.ReadAsStreamAsync())
                {
                    int bytesReadThisTime;
                    while ((bytesReadThisTime = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesReadThisTime, cancellationToken);
                        bytesRead += bytesReadThisTime;

                        if (totalBytes > 0 && progress != null)
                        {
                            // For example, 24576 of 98304 bytes gives 25.0.
                            double percentage = (bytesRead * 100.0) / totalBytes;
                            progress.Report(percentage);
                        }

                        OnDownloadProgressChanged(new DownloadProgressEventArgs(bytesRead, totalBytes,
                            totalBytes > 0 ? (bytesRead * 100.0) / totalBytes : 0));
                    }
                }
            }
        }

        /// <summary>
        /// Extracts only the expected files. It matches archive entries by bare file name, ignoring
        /// case, and writes each one to its manifest path instead of its path inside the zip.
        /// Entries missing from the archive are logged and skipped, and callers detect them with
        /// their own checks. The method contains no await, so it runs synchronously and returns a
        /// completed task.
        /// </summary>
        private async Task ExtractZipArchive(string archivePath, string extractPath, List<UpdateFileMeta> expectedFiles, System.Threading.CancellationToken cancellationToken)
        {
            Logger.Log($"Extracting archive to: {extractPath}");

            using (var archive = ZipFile.OpenRead(archivePath))
            {
                Logger.Log($"Archive contains {archive.Entries.Count} entries");

                // Ищем файлы по имени в архиве; из одноимённых записей в разных папках берём ту, чей путь совпадает
                var entriesByFileName = archive.Entries
                    .Where(e => !string.IsNullOrEmpty(e.Name))
                    .ToLookup(e => Path.GetFileName(e.Name), StringComparer.OrdinalIgnoreCase);

                // Directory entries have an empty Name and were filtered out above. The lookup
                // returns an empty sequence for a name with no entry, so FirstOrDefault gives null
                // instead of throwing.
                foreach (var fileMeta in expectedFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string fileName = Path.GetFileName(fileMeta.Name);

                    // Among entries with the same file name, one whose full path equals the
                    // manifest Name (slashes normalized, case ignored) sorts first, because true
                    // orders above false; otherwise the first entry in archive order is taken.
                    // With entries a/x.dll and b/x.dll, Name b/x.dll picks b/x.dll and Name
                    // c/x.dll picks a/x.dll.
                    ZipArchiveEntry entry = entriesByFileName[fileName]
                        .OrderByDescending(e => string.Equals(e.FullName.Replace('\\', '/'), fileMeta.Name.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
                        .FirstOrDefault();
                    if (entry != null)
                    {
                        try
                        {
                            // Создаем правильную директорию и имя файла
                            string destinationPath = GetPathInsideFolder(extractPath, fileMeta.Name);

                            Logger.Log($"Extracting: {fileName} → {destinationPath}");

                            // Создаем директорию если не существует
                            string directory = Path.GetDirectoryName(destinationPath);
                            // The empty check covers a path with no directory part. ExtractToFile
                            // with overwrite set to true then replaces an existing file at the
                            // destination, which is how outdated files are swapped for new ones.
                            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                            {
                                Directory.CreateDirectory(directory);
                                Logger.Log($"Created directory: {directory}");
                            }

                            // Извлекаем с правильным именем
                            entry.ExtractToFile(destinationPath, true);
                            Logger.Log($"✓ Extracted: {fileMeta.Name}");
                        }
                        catch (Exception ex)
                        {
                            // Errors such as a locked file or a path outside the folder are logged
                            // with the file name and rethrown, which ends the whole extraction.
                            Logger.Log($"Error extracting {fileMeta.Name}: {ex.Message}");
                            throw;
                        }
                    }
                    else
                    {
                        Logger.Log($"⚠ File not found in archive: {fileName}");
                    }
                }
            }
        }

        /// <summary>
        /// Every hash in this class is computed here. Callers compare the result, ignoring case,
        /// with the manifest's Hash strings, which the error text in DownloadAndUpdateFile labels
        /// CRC32.
        /// </summary>
        private async Task<string> CalculateFileHash32(string filePath)
        {
            return await OrionCrc32.ComputeFileAsync(filePath);
        }

        /// <summary>
        /// Resolves relativeName under baseFolder and rejects any result outside it. Both paths go
        /// through GetFullPath, so '..' segments and absolute names are resolved before the check.
        /// With base /app/client, the name ../x.dll resolves to /app/x.dll, which lacks the
        /// /app/client/ prefix and throws.
        /// </summary>
        private static string GetPathInsideFolder(string baseFolder, string relativeName)
        {
            // A null or empty base means the current directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, relativeName.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling folder from passing: /app/client2/x.dll
            // starts with /app/client but not with /app/client/. The comparison ignores case,
            // matching how Windows treats paths.
            string basePrefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"File path '{relativeName}' points outside of folder '{basePath}'");
            }
            return fullPath;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// These On methods are virtual so subclasses can intercept events. The null-conditional
        /// invoke means having no subscribers is fine.
        /// </summary>
        protected virtual void OnDownloadProgressChanged(DownloadProgressEventArgs e)
        {
            DownloadProgressChanged?.Invoke(this, e);
        }

        protected virtual void OnStatusChanged(string status)
        {
            StatusChanged?.Invoke(this, status);
        }

        protected virtual void OnUpdateCheckFailed(string errorMessage)
        {
            UpdateCheckFailed?.Invoke(this, errorMessage);
        }

        #endregion

        // Вспомогательный метод для асинхронной загрузки
        private static async Task<UpdateInfo> DownloadUpdateInfoAsync(string url)
        {
            // A static helper with its own client, a 10-second timeout and the same cache-busting
            // query as DownloadUpdateInfo. Unlike that method, it raises no StatusChanged event
            // and turns every failure into null. The client is disposed after each call.
            try
            {
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                string content = await httpClient.GetStringAsync(url + (url.Contains('?') ? "&" : "?") + "t=" + DateTime.Now.Ticks);
                using StringReader reader = new StringReader(content);
                XmlSerializer serializer = new XmlSerializer(typeof(UpdateInfo));
                return (UpdateInfo)serializer.Deserialize(reader);
            }
            catch
            {
                return null;
            }
        }
    }
}
