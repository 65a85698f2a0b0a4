/*
 * Lets callers browse and upload files under two virtual roots, cashServer and pluginPath, each
 * mapped to a base directory from SettingsHelper. Every requested path passes through
 * ResolvePathName and CombineWithinBase, which turn the prefix into an absolute path and reject
 * any result outside that base. Uploads are multipart POSTs over one HttpClient that carries a
 * Basic authorization header. A single file up to 20 MB is posted as is, and a larger one up to
 * 200 MB is zipped first. Several files are split into batches of at most 200 MB, and each batch
 * is copied to a temporary folder, zipped, posted and deleted.
 */
using Data.Abstractions;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Dtos;
using Get.Front.SamplePlugin.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;

namespace Get.Front.SamplePlugin.Services
{
    public class FileRepositoryService : IFileRepositoryService, IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly ILoggerService _logger;

        private const string _pluginPath = "pluginPath";
        private const string _cashServerPath = "cashServer";
        /// <summary>
        /// Within the cashServer root, these two subtrees are the only ones IsReadonly reports as
        /// writable.
        /// </summary>
        private readonly string _pluginConfigPath = $"{_cashServerPath}/PluginConfigs/{SettingsHelper.FullPluginName}";
        private readonly string _pluginEntitiesStoragePath = $"{_cashServerPath}/EntitiesStorage/Plugins/{SettingsHelper.FullPluginName}";

        // Constants for file size limits
        private const long MaxSingleFileSizeBytes = 20 * 1024 * 1024; // 20MB
        /// <summary>
        /// A file over this limit is never sent. A single file over the 20 MB limit is zipped
        /// before upload, and this limit also caps the total size of each batch.
        /// </summary>
        private const long MaxArchiveSizeBytes = 200 * 1024 * 1024;   // 200MB

        public FileRepositoryService(ILoggerService logger)
        {
            _logger = logger;
            _httpClient = new HttpClient();
            string encodedCredentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("YOUR_USERNAME:YOUR_PASSWORD"));
            // Set once as a default header, so every request from this client carries the Base64
            // text built above.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);
        }

        /// <summary>
        /// Path echoes the virtual path as given. Folders are listed before files, and only files
        /// get Size and LastUpdate (local write time). An empty path, an unknown prefix, a path
        /// outside its base or a missing directory makes ResolveFullPath throw ArgumentException.
        /// </summary>
        public PathInfo GetDirectoryInfo(string directoryPath)
        {
            var fullPath = ResolveFullPath(directoryPath);
            var pathInfo = new PathInfo { Path = directoryPath, Items = new() };

            var directories = Directory.GetDirectories(fullPath);
            foreach (var directory in directories)
            {
                var directoryInfo = new DirectoryInfo(directory);
                pathInfo.Items.Add(new()
                {
                    Name = directoryInfo.Name,
                    Type = PathItemType.FOLDER,
                    IsReadonly = IsReadonly(directoryInfo.FullName)
                });
            }

            var files = Directory.GetFiles(fullPath);
            foreach (var file in files)
            {
                var fileInfo = new FileInfo(file);
                pathInfo.Items.Add(new()
                {
                    Name = fileInfo.Name,
                    Type = PathItemType.FILE,
                    IsReadonly = IsReadonly(fileInfo.FullName),
                    Size = GetFormatedSize(fileInfo.Length),
                    LastUpdate = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }

            return pathInfo;
        }

        public async Task<bool> SendFilesAsync(string url, List<string> filesFullNames)
        {
            // Null or empty input returns false; a single file takes the SendFileAsync route with
            // its raw-or-zip choice.
            if (filesFullNames == null || !filesFullNames.Any())
                return false;

            // For single file
            if (filesFullNames.Count == 1)
            {
                return await SendFileAsync(url, filesFullNames.First());
            }

            // For multiple files
            var existingFullFilesNames = filesFullNames
                .Select(ResolvePathName)
                .Where(File.Exists)
                .ToList();

            // Names that resolve to no existing file are dropped without a message; a bad prefix
            // or a path leaving its base throws from ResolvePathName and is not caught here.
            if (!existingFullFilesNames.Any())
            {
                _logger?.Warn("No existing files to send");
                return false;
            }

            // Check individual file size against global 200MB limit
            var oversizedFiles = existingFullFilesNames
                .Where(f => new FileInfo(f).Length > MaxArchiveSizeBytes)
                .ToList();

            // Files over 200 MB are logged and removed so the others can still go.
            if (oversizedFiles.Any())
            {
                foreach (var oversizedFile in oversizedFiles)
                {
                    _logger?.Warn($"File {Path.GetFileName(oversizedFile)} exceeds maximum size limit of 200MB and will not be sent");
                }
                // Remove oversized files from the list
                existingFullFilesNames = existingFullFilesNames.Except(oversizedFiles).ToList();
            }

            if (!existingFullFilesNames.Any())
                return false;

            // Create batches of files that don't exceed 200MB total
            var fileBatches = CreateFileBatches(existingFullFilesNames, MaxArchiveSizeBytes);
            // Every batch is attempted even after an earlier one fails; the result is true only
            // when all were sent.
            bool allSucceeded = true;
            int batchIndex = 0;

            foreach (var batch in fileBatches)
            {
                // Two batches get names like Files_[0]_<time>.zip and Files_[1]_<time>.zip, while
                // a single batch gets Files_<time>.zip.
                bool batchResult = await ProcessAndSendFilesAsZip(url, batch,
                $"Files{(fileBatches.Count == 1 ? "" : $"_[{batchIndex}]")}_{DateTime.Now:dd-MM-yyyy_HH-mm-ss}.zip");
                if (!batchResult)
                {
                    allSucceeded = false;
                }
                batchIndex++;
            }

            return allSucceeded;
        }

        /// <summary>
        /// With the limits above, a 5 MB file is posted directly, a 50 MB file is zipped as
        /// &lt;name&gt;.zip and posted, and a 250 MB file is logged and refused with false. An
        /// invalid or missing path throws ArgumentException from ResolveFullFileName rather than
        /// returning false.
        /// </summary>
        public async Task<bool> SendFileAsync(string url, string requestedFileFullPath)
        {
            var fullPath = ResolveFullFileName(requestedFileFullPath);

            if (!File.Exists(fullPath))
            {
                return false;
            }

            var fileInfo = new FileInfo(fullPath);
            if (fileInfo.Length > MaxArchiveSizeBytes)
            {
                _logger?.Warn($"File {Path.GetFileName(fullPath)} exceeds maximum size limit of 200MB and will not be sent");
                return false;
            }

            if (fileInfo.Length <= MaxSingleFileSizeBytes)
            {
                return await SendFile(url, fullPath);
            }

            var zipArFileName = Path.ChangeExtension(Path.GetFileName(fullPath), ".zip");

            // File is larger than 20MB
            return await ProcessAndSendFilesAsZip(url, new List<string> { fullPath }, zipArFileName);
        }

        /// <summary>
        /// Splits files into batches where each batch doesn't exceed the maximum size
        /// </summary>
        private List<List<string>> CreateFileBatches(List<string> files, long maxBatchSizeBytes)
        {
            // Greedy split that keeps input order: a file opens a new batch when it would push the
            // total over the limit and the current batch is not empty. With a 200 MB limit, files
            // of 120, 90 and 50 MB give [120] and [90, 50]. A file larger than the limit gets a
            // batch of its own, and empty input gives no batches.
            var batches = new List<List<string>>();
            var currentBatch = new List<string>();
            long currentBatchSize = 0;

            foreach (var file in files)
            {
                long fileSize = new FileInfo(file).Length;

                // If adding this file would exceed the limit and we already have files in the batch,
                // start a new batch
                if (currentBatchSize + fileSize > maxBatchSizeBytes && currentBatch.Any())
                {
                    batches.Add(currentBatch);
                    currentBatch = new List<string>();
                    currentBatchSize = 0;
                }

                currentBatch.Add(file);
                currentBatchSize += fileSize;
            }

            // Add the last batch if it's not empty
            if (currentBatch.Any())
            {
                batches.Add(currentBatch);
            }

            return batches;
        }

        /// <summary>
        /// Works in a fresh temp folder. It copies the files into a Files subfolder, zips that
        /// subfolder into the folder itself and posts the archive. The whole folder is removed in
        /// finally, whatever the outcome. Any exception other than a copy IOException is logged and
        /// yields false.
        /// </summary>
        private async Task<bool> ProcessAndSendFilesAsZip(string url, List<string> filesFullNames, string zipArName)
        {
            // Stays empty when a failure comes before the archive path is set, so Cleanup then
            // skips the file deletion.
            string zipFilePath = string.Empty;
            // A fresh GUID directory per call keeps the files and the archive of concurrent batches apart.
            var workDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var tempDirectory = Path.Combine(workDirectory, "Files");

            try
            {
                // Create temp directory
                Directory.CreateDirectory(tempDirectory);

                // Copy files to temp directory
                foreach (var fileFullName in filesFullNames)
                {
                    // A name already taken by a file from another folder gets a number, e.g. a_1.txt.
                    var destPath = Path.Combine(tempDirectory, Path.GetFileName(fileFullName));
                    // Tries _1, _2 and so on until a free name is found, so equally named files
                    // from different folders all reach the archive.
                    for (int i = 1; File.Exists(destPath); i++)
                        destPath = Path.Combine(tempDirectory, $"{Path.GetFileNameWithoutExtension(fileFullName)}_{i}{Path.GetExtension(fileFullName)}");

                    try
                    {
                        // FileShare.ReadWrite allows copying a file that another process still
                        // holds open for writing.
                        using (var sourceStream = File.Open(fileFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (var destStream = File.Create(destPath))
                            {
                                await sourceStream.CopyToAsync(destStream);
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        // Log and continue with next file instead of failing the entire operation
                        _logger?.Warn($"Failed to copy {fileFullName}: {ex.Message}");
                        // A file that cannot be copied is left out, and the archive is built from
                        // the rest.
                        continue;
                    }
                }

                // The archive lies beside the Files folder, not inside it, so it is not zipped
                // into itself.
                zipFilePath = Path.Combine(workDirectory, zipArName);

                // Create zip archive with retry logic for locked files
                if (!await CreateZipArchive(tempDirectory, zipFilePath))
                {
                    return false;
                }

                // Send the created zip file
                return await SendFile(url, zipFilePath);
            }
            catch (Exception ex)
            {
                _logger?.Error(ex);
                return false;
            }
            finally
            {
                // Cleanup
                Cleanup(workDirectory, zipFilePath);
            }
        }

        /// <summary>
        /// Makes up to five attempts, waiting 500, 1000, 1500 and 2000 ms after an IOException on
        /// attempts 1 to 4. The filter lets an IOException on the fifth attempt, and any other
        /// exception at once, propagate to the caller, which logs it and returns false.
        /// </summary>
        private async Task<bool> CreateZipArchive(string sourceDirectory, string zipFilePath)
        {
            int maxAttempts = 5;
            int attempt = 1;
            bool archiveCreated = false;

            while (attempt <= maxAttempts && !archiveCreated)
            {
                try
                {
                    // Create zip archive
                    ZipFile.CreateFromDirectory(sourceDirectory, zipFilePath,
                        CompressionLevel.Optimal, false);
                    archiveCreated = true;
                }
                catch (IOException ex) when (attempt < maxAttempts)
                {
                    // File may be temporarily locked, wait and retry
                    _logger?.Warn($"Archive attempt {attempt} failed: {ex.Message}");
                    await Task.Delay(500 * attempt); // Linear backoff
                    attempt++;
                }
            }

            if (!archiveCreated)
            {
                _logger?.Error("Failed to create archive after multiple attempts");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Posts the file as form field file under its own name, typed application/octet-stream.
        /// Nothing escapes this method: a non-success status makes EnsureSuccessStatusCode throw,
        /// and that, a missing file or a network failure is logged with the file name before false
        /// is returned.
        /// </summary>
        private async Task<bool> SendFile(string url, string filePath)
        {
            try
            {
                // Add small delay before sending to ensure files are fully written
                await Task.Delay(500);

                using var formData = new MultipartFormDataContent();
                using var fileStream = File.OpenRead(filePath);

                var fileContent = new StreamContent(fileStream);
                fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");
                formData.Add(fileContent, "file", Path.GetFileName(filePath));

                using var response = await _httpClient.PostAsync(url, formData);

                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else
                {
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                _logger?.Error($"Failed to send file {Path.GetFileName(filePath)}: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Each deletion has its own try, so one failure does not skip the other and nothing is
        /// thrown. Deleting the folder recursively also removes the zip inside it, so the file step
        /// normally finds nothing left.
        /// </summary>
        private void Cleanup(string tempDirectory, string zipFilePath)
        {
            // Clean up temp directory
            try
            {
                if (!string.IsNullOrWhiteSpace(tempDirectory) && Directory.Exists(tempDirectory))
                {
                    Directory.Delete(tempDirectory, true);
                }
            }
            catch (Exception ex)
            {
                _logger?.Warn($"Failed to delete temp directory: {ex.Message}");
            }

            // Clean up zip file
            try
            {
                if (!string.IsNullOrWhiteSpace(zipFilePath) && File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger?.Warn($"Failed to delete zip file: {ex.Message}");
            }
        }

        private string ResolveFullFileName(string relativeFullFileName)
        {
            if (string.IsNullOrWhiteSpace(relativeFullFileName))
            {
                throw new ArgumentException("File full name cannot be empty", nameof(relativeFullFileName));
            }

            var resolvedFullFileName = ResolvePathName(relativeFullFileName);

            if (File.Exists(resolvedFullFileName))
            {
                return resolvedFullFileName;
            }
            else
            {
                throw new ArgumentException("File not available");
            }
        }

        /// <summary>
        /// Same checks as ResolveFullFileName, except the result must be an existing directory.
        /// </summary>
        private string ResolveFullPath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                throw new ArgumentException("Path cannot be empty", nameof(relativePath));
            }

            var resolvedFullPath = ResolvePathName(relativePath);

            if (Directory.Exists(resolvedFullPath))
            {
                return resolvedFullPath;
            }
            else
            {
                throw new ArgumentException("Directory not available");
            }
        }

        /// <summary>
        /// Maps a virtual path to an absolute one, testing cashServer first. This is a plain prefix
        /// test, and whatever follows the prefix is the remainder: cashServer/Logs/a.txt resolves
        /// to Logs/a.txt below the base SettingsHelper gives for that root. Any other start throws
        /// ArgumentException.
        /// </summary>
        private string ResolvePathName(string relativePath)
        {
            if (relativePath.StartsWith(_cashServerPath, StringComparison.OrdinalIgnoreCase))
            {
                return CombineWithinBase(SettingsHelper.СashServerPath, relativePath.Substring(_cashServerPath.Length));
            }
            else if (relativePath.StartsWith(_pluginPath, StringComparison.OrdinalIgnoreCase))
            {
                return CombineWithinBase(SettingsHelper.LocalPath, relativePath.Substring(_pluginPath.Length));
            }
            throw new ArgumentException("Path name not available");
        }

        /// <summary>
        /// An empty base means the current directory. Leading slashes are trimmed so that
        /// Path.Combine does not treat the remainder as rooted, and GetFullPath resolves any ..
        /// before the check. The result must equal the base or start with the base plus a
        /// separator, so C:\data2 cannot pass for base C:\data. Example: base C:\data with
        /// remainder /../x yields C:\x, which throws.
        /// </summary>
        private static string CombineWithinBase(string basePath, string remainder)
        {
            var baseDirectory = string.IsNullOrEmpty(basePath) ? "." : basePath;
            var baseFullPath = Path.GetFullPath(baseDirectory);
            var baseWithSeparator = baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) || baseFullPath.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                ? baseFullPath
                : baseFullPath + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDirectory, remainder.TrimStart('/', '\\')));

            if (!fullPath.StartsWith(baseWithSeparator, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    baseFullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Path name not available");
            }

            return fullPath;
        }

        /// <summary>
        /// Everything under the pluginPath base is writable. Under the cashServer base only the
        /// plugin's config and entity storage folders are writable, and every other path is
        /// read-only. Resolving a bare prefix yields the base itself, since the remainder is empty.
        /// </summary>
        private bool IsReadonly(string fullPath)
        {
            fullPath = Path.GetFullPath(fullPath);

            if (fullPath.StartsWith(ResolvePathName(_pluginPath), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            else if (fullPath.StartsWith(ResolvePathName(_cashServerPath), StringComparison.OrdinalIgnoreCase))
            {
                if (fullPath.StartsWith(ResolvePathName(_pluginConfigPath), StringComparison.OrdinalIgnoreCase)
                    || fullPath.StartsWith(ResolvePathName(_pluginEntitiesStoragePath), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the unit reaches TB, then prints at
        /// most two decimals in the current culture and turns a dot into a comma. Example: 1536
        /// bytes gives 1,5 KB, and 500 gives 500 B.
        /// </summary>
        private string GetFormatedSize(long bytes)
        {
            var suffix = new[] { "B", "KB", "MB", "GB", "TB" };

            double size = bytes;
            int suffixIndex = 0;

            while (size >= 1024 && suffixIndex < suffix.Length - 1)
            {
                size /= 1024;
                suffixIndex++;
            }

            return $"{size:0.##}".Replace('.', ',') + $" {suffix[suffixIndex]}";
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
