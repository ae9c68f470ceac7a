/*
 * Runs one update session from a JSON startup instruction. If requested, it replaces the whole
 * application from a zip package, then brings a data package up to date from a manifest, and
 * finally relaunches the main executable with the skip argument. Every step reports its status,
 * log lines and progress through the shared form. The app stage runs before the data stage, and
 * both write into the same install root; other processes running from that root are first asked to
 * close, then killed. Failures record per-version markers in a state.json under local application
 * data, and success clears them. The updater's own executable is never overwritten in place: it is
 * queued and replaced by a batch script after this process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalmeNix
{
    /// <summary>
    /// Runs the update workflow based on a startup instruction file.
    /// </summary>
    internal sealed class UpdateRunner
    {
        /// <summary>
        /// Added to every relaunch of the main executable, both the direct start and the one inside
        /// the deferred self-replace script.
        /// </summary>
        private const string SkipStartupUpdateArgument = "--skip-startup-update";
        /// <summary>
        /// With the 500 ms delay below, an operation gets 8 tries and at most 7 waits. That is
        /// about 3.5 seconds of waiting before ExecuteFileOperationWithRetry gives up.
        /// </summary>
        private const int FileOperationRetryCount = 8;
        private const int FileOperationRetryDelayMs = 500;
        private readonly UpdaterForm form;
        /// <summary>
        /// Set by CopyDirectory when a packaged file would overwrite the running updater, together
        /// with the target path below. LaunchMainExecutable reads both and switches to the
        /// batch-script relaunch while this source file still exists.
        /// </summary>
        private string pendingSelfReplaceSourcePath;
        private string pendingSelfReplaceTargetPath;

        /// <summary>
        /// Keeps the form that receives every status, log line and progress value produced by this
        /// runner.
        /// </summary>
        internal UpdateRunner(UpdaterForm form)
        {
            this.form = form;
        }

        /// <summary>
        /// Top-level entry point. The launcher window is asked to close before any files are
        /// touched. The app package is applied before the data package, so the data stage works on
        /// the new tree. Failure markers are cleared only after both stages succeed. Any exception
        /// from any stage lands in the single catch, and nothing here rolls back a partly applied
        /// update.
        /// </summary>
        internal async Task RunAsync(string instructionPath)
        {
            // Declared outside the try so the catch can still use it. It stays null when reading
            // or parsing the file throws, and every helper called from the catch treats null as
            // nothing to record or launch.
            StartupInstruction instruction = null;

            try
            {
                // Newtonsoft returns null for an empty or literal null JSON body; the check below
                // turns that into an explicit error.
                instruction = JsonConvert.DeserializeObject<StartupInstruction>(File.ReadAllText(instructionPath));
                if (instruction == null)
                {
                    throw new InvalidOperationException(UpdaterLocale.Text(
                        "启动指令内容为空。",
                        "The startup instruction content is empty."));
                }
                form.SetMarkdownHtml(MarkdownHtmlBuilder.Build(instruction));
                form.AppendLog(UpdaterLocale.Text("已加载更新指令。", "Update instruction loaded."));

                // Only a positive id names a launcher process; zero or a negative value means
                // there is no parent to close.
                if (instruction.ParentProcessId > 0)
                {
                    TryCloseLauncherWindow(instruction.ParentProcessId);
                }

                // The two flags are independent, so an instruction can request the app stage, the
                // data stage, both or neither. With neither, the runner still goes on to clear
                // markers and relaunch.
                if (instruction.IsAppUpdateRequired)
                {
                    await ExecuteAppUpdateAsync(instruction);
                }

                if (instruction.IsDataUpdateRequired)
                {
                    await ExecuteDataUpdateAsync(instruction);
                }

                // Reached only when every requested stage finished without throwing. It resets the
                // failure markers for exactly the stages this instruction requested.
                ClearFailureState(instruction);
                form.SetStatus(UpdaterLocale.Text(
                    "更新完成，正在启动主程序。",
                    "Update completed. Launching the main application."));
                form.AppendLog(UpdaterLocale.Text("更新完成。", "Update completed."));
                // When the updater's own file was queued for replacement, this hands the relaunch
                // to a batch script instead of starting the executable directly.
                LaunchMainExecutable(instruction.MainExecutablePath);
                form.AllowClose();
                CloseLater();
            }
            catch (Exception ex)
            {
                form.SetStatus(UpdaterLocale.Text("更新失败", "Update failed"));
                form.AppendLog(UpdaterLocale.Text("更新失败：", "Update failed: ") + ex.Message);
                // Written before any recovery launch, so the markers are saved even if a later
                // Process.Start in this catch throws.
                PersistFailureState(instruction);
                // Recovery order: a failed app update hands off to the main executable with the
                // fallback argument. Otherwise, if neither stage was forced, the current install
                // is launched as it is. Otherwise the window stays open showing the error.
                if (TryStartAutoUpdaterFallback(instruction))
                {
                    form.AppendLog(UpdaterLocale.Text(
                        "已尝试启动旧版 AutoUpdater 兜底流程。",
                        "Started the legacy AutoUpdater fallback flow."));
                }
                else if (CanContinueAfterFailure(instruction))
                {
                    form.AppendLog(UpdaterLocale.Text(
                        "当前更新不是强制更新，已跳过本次更新并继续启动主程序。",
                        "This update is not mandatory. Skipping the failed update and continuing to launch the main application."));
                    LaunchMainExecutable(instruction.MainExecutablePath);
                    CloseLater();
                }
                form.AllowClose();
            }
        }

        /// <summary>
        /// Downloads the app zip, checks it against the optional sha256 and extracts it to a fresh
        /// folder. Only then does it empty the install root, keeping the running updater, and copy
        /// the extracted tree over it. A bad download or archive therefore leaves the old install
        /// untouched. A missing app object is a no-op, while an app object without download_url is
        /// an error.
        /// </summary>
        private async Task ExecuteAppUpdateAsync(StartupInstruction instruction)
        {
            // The "as JObject" cast yields null both when the key is absent and when it holds a
            // non-object value, so both cases skip the app stage.
            var app = instruction.Payload?["app"] as JObject;
            if (app == null)
            {
                return;
            }

            var downloadUrl = (string)app["download_url"];
            var sha256 = (string)app["sha256"];
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                throw new InvalidOperationException(UpdaterLocale.Text(
                    "主程序更新缺少下载地址。",
                    "The application update package is missing a download URL."));
            }

            // The folder name has one-second resolution, so two runs within the same second reuse
            // it. ZipFile.ExtractToDirectory throws when a target file already exists, hence the
            // extract folder is removed before extracting.
            var tempDirectory = PrepareTempDirectory("app");
            var zipPath = Path.Combine(tempDirectory, "app.zip");
            var extractPath = Path.Combine(tempDirectory, "extract");

            form.SetStatus(UpdaterLocale.Text("正在更新主程序", "Updating the application"));
            form.SetFileProgress(1, 1, UpdaterLocale.Text("下载主程序整包", "Downloading the application package"));
            form.AppendLog(UpdaterLocale.Text(
                "开始下载主程序整包。",
                "Started downloading the application package."));
            await DownloadFileAsync(downloadUrl, zipPath);

            // An empty or whitespace hash skips verification entirely.
            if (!string.IsNullOrWhiteSpace(sha256))
            {
                VerifyFileHash(zipPath, sha256);
            }

            if (Directory.Exists(extractPath))
            {
                Directory.Delete(extractPath, true);
            }

            ZipFile.ExtractToDirectory(zipPath, extractPath);
            PrepareInstallDirectoryForFullReplace(instruction, UpdaterLocale.Text("主程序整包", "application package"));
            // Passing the updater's own path makes CopyDirectory defer that single file instead of
            // failing on the running executable.
            CopyDirectory(
                extractPath,
                instruction.AppRootPath,
                Process.GetCurrentProcess().MainModule?.FileName);
            form.AppendLog(UpdaterLocale.Text("主程序文件替换完成。", "Application files replaced successfully."));
        }

        /// <summary>
        /// Synchronizes data files with a manifest. It downloads and optionally verifies the
        /// manifest, applies its delete and rename operations, then collects files that are missing
        /// or whose hash differs. Above the threshold it overlays the full zip onto the install
        /// root; otherwise it downloads each stale file. Every listed file is then verified again
        /// before the manifest is cached and the state file updated.
        /// </summary>
        private async Task ExecuteDataUpdateAsync(StartupInstruction instruction)
        {
            var dataPackage = instruction.Payload?["data_package"] as JObject;
            if (dataPackage == null)
            {
                return;
            }

            var manifestUrl = (string)dataPackage["manifest_url"];
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                throw new InvalidOperationException(UpdaterLocale.Text(
                    "数据包更新缺少 manifest 地址。",
                    "The data package update is missing the manifest URL."));
            }

            form.SetStatus(UpdaterLocale.Text("正在更新数据包", "Updating the data package"));
            form.AppendLog(UpdaterLocale.Text(
                "开始下载数据包 manifest。",
                "Started downloading the data package manifest."));

            var tempRoot = PrepareTempDirectory("data");
            var manifestPath = Path.Combine(tempRoot, "manifest.json");
            var manifestSha = (string)dataPackage["manifest_sha256"];
            // The manifest goes into the timestamped temp folder, not the install root, and is
            // copied to the cache only after all data files pass verification.
            await DownloadFileAsync(manifestUrl, manifestPath);

            if (!string.IsNullOrWhiteSpace(manifestSha))
            {
                VerifyFileHash(manifestPath, manifestSha);
            }

            var manifestJson = File.ReadAllText(manifestPath);
            // A literal null manifest body deserializes to null and is rejected here. Missing
            // files or operations lists are tolerated further down.
            var manifest = JsonConvert.DeserializeObject<ManifestModel>(manifestJson);
            if (manifest == null)
            {
                throw new InvalidOperationException(UpdaterLocale.Text(
                    "manifest 内容无效。",
                    "The manifest content is invalid."));
            }

            // Operations run before the diff, so a renamed file is hashed at its new location and
            // may not need downloading.
            ExecuteManifestOperations(instruction.AppRootPath, manifest);

            var needDownloadFiles = new List<ManifestFileItem>();
            // A manifest without a files list yields nothing to download, and the final
            // verification then has nothing to check.
            foreach (var file in manifest.files ?? new List<ManifestFileItem>())
            {
                var targetPath = ResolvePathInAppRoot(instruction.AppRootPath, file.path);
                if (!File.Exists(targetPath))
                {
                    needDownloadFiles.Add(file);
                    continue;
                }

                // Files without a sha256 are accepted once they exist; only a listed hash can
                // force a re-download of an existing file.
                if (!string.IsNullOrWhiteSpace(file.sha256) &&
                    !string.Equals(ComputeSha256(targetPath), file.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    needDownloadFiles.Add(file);
                }
            }

            // The threshold defaults to 20. Example: 25 stale files with the default and a
            // full_zip_url present take the zip path. Exactly 20 stale files, or any count without
            // full_zip_url, are downloaded one by one.
            var zipThreshold = (int?)dataPackage["zip_threshold"] ?? 20;
            if (needDownloadFiles.Count > zipThreshold &&
                !string.IsNullOrWhiteSpace((string)dataPackage["full_zip_url"]))
            {
                var zipPath = Path.Combine(tempRoot, "data_full.zip");
                var extractPath = Path.Combine(tempRoot, "data_extract");
                form.SetFileProgress(1, 1, UpdaterLocale.Text("下载完整数据包", "Downloading the full data package"));
                form.AppendLog(string.Format(
                    UpdaterLocale.Text(
                        "待更新文件数 {0} 超过阈值 {1}，改为下载整包。",
                        "The number of files to update ({0}) exceeds the threshold ({1}). Switching to the full package download."),
                    needDownloadFiles.Count,
                    zipThreshold));
                await DownloadFileAsync((string)dataPackage["full_zip_url"], zipPath);
                var fullHash = (string)dataPackage["full_zip_sha256"];
                if (!string.IsNullOrWhiteSpace(fullHash))
                {
                    VerifyFileHash(zipPath, fullHash);
                }

                if (Directory.Exists(extractPath))
                {
                    Directory.Delete(extractPath, true);
                }

                ZipFile.ExtractToDirectory(zipPath, extractPath);
                // Unlike the app stage, the install root is not cleared here; the zip is laid over
                // the existing tree, so files absent from the package stay. Waiting for the
                // launcher and freeing other processes first keeps the copy from hitting files in
                // use.
                WaitForProcessExit(instruction.ParentProcessId, 15000);
                EnsureNoProcessesLockingAppRoot(instruction.AppRootPath, Process.GetCurrentProcess().MainModule?.FileName);
                CopyDirectory(
                    extractPath,
                    instruction.AppRootPath,
                    Process.GetCurrentProcess().MainModule?.FileName);
            }
            else
            {
                // Progress reads as the current file's position out of the stale count, e.g. 3 of
                // 7.
                var total = Math.Max(needDownloadFiles.Count, 1);
                for (var index = 0; index < needDownloadFiles.Count; index++)
                {
                    var file = needDownloadFiles[index];
                    form.SetFileProgress(index + 1, total, string.Format(
                        UpdaterLocale.Text("下载 {0}", "Downloading {0}"),
                        file.path));
                    var downloadUrl = BuildManifestFileDownloadUrl(manifest, file);
                    var targetPath = ResolvePathInAppRoot(instruction.AppRootPath, file.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    // Each file is written straight to its final path in the install root,
                    // replacing the old content. A hash mismatch below throws and ends the data
                    // stage at that file.
                    await DownloadFileAsync(downloadUrl, targetPath);

                    if (!string.IsNullOrWhiteSpace(file.sha256))
                    {
                        VerifyFileHash(targetPath, file.sha256);
                    }
                }
            }

            // Re-checks every listed file, not just the downloaded ones, so both the zip path and
            // the per-file path finish with the same guarantee.
            VerifyManifestFiles(instruction.AppRootPath, manifest);
            // The cache file is keyed by channel and data version, and SaveState records its path.
            var cachePath = CacheManifestFile(instruction, manifestPath, (string)dataPackage["version"]);
            SaveState(instruction, dataPackage, cachePath);
            form.AppendLog(UpdaterLocale.Text("数据包更新完成。", "Data package update completed."));
        }

        /// <summary>
        /// All deletes run before any renames, whatever their order in the list, so a rename target
        /// removed by a delete is already gone. Both kinds log and skip when their source file is
        /// absent. Actions other than delete or rename are ignored.
        /// </summary>
        private void ExecuteManifestOperations(string appRootPath, ManifestModel manifest)
        {
            var operations = manifest.operations ?? new List<ManifestOperationItem>();
            // Action names match case-insensitively, so "Delete" and "DELETE" both count.
            var deleteOperations = operations.Where(item => string.Equals(item.action, "delete", StringComparison.OrdinalIgnoreCase)).ToList();
            var renameOperations = operations.Where(item => string.Equals(item.action, "rename", StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (var operation in deleteOperations)
            {
                var targetPath = ResolvePathInAppRoot(appRootPath, operation.path);
                if (!File.Exists(targetPath))
                {
                    form.AppendLog(string.Format(UpdaterLocale.Text("删除跳过：{0} 不存在。", "Delete skipped: {0} does not exist."), operation.path));
                    continue;
                }

                File.Delete(targetPath);
                form.AppendLog(string.Format(UpdaterLocale.Text("已删除旧文件：{0}", "Deleted legacy file: {0}"), operation.path));
            }

            foreach (var operation in renameOperations)
            {
                var sourcePath = ResolvePathInAppRoot(appRootPath, operation.path);
                // Both ends must resolve inside the install root; otherwise ResolvePathInAppRoot
                // throws and the whole update aborts.
                var destPath = ResolvePathInAppRoot(appRootPath, operation.target_path);
                if (!File.Exists(sourcePath))
                {
                    form.AppendLog(string.Format(UpdaterLocale.Text("改名跳过：源文件不存在 {0}", "Rename skipped: source file does not exist: {0}"), operation.path));
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                // Without overwrite_target, an existing destination is left in place and File.Move
                // throws, which aborts the update.
                if (File.Exists(destPath) && operation.overwrite_target)
                {
                    File.Delete(destPath);
                }

                File.Move(sourcePath, destPath);
                form.AppendLog(string.Format(UpdaterLocale.Text("已改名：{0} -> {1}", "Renamed: {0} -> {1}"), operation.path, operation.target_path));
            }
        }

        /// <summary>
        /// Stops at the first missing or mismatched file. Files without a sha256 only need to
        /// exist.
        /// </summary>
        private void VerifyManifestFiles(string appRootPath, ManifestModel manifest)
        {
            foreach (var file in manifest.files ?? new List<ManifestFileItem>())
            {
                var targetPath = ResolvePathInAppRoot(appRootPath, file.path);
                if (!File.Exists(targetPath))
                {
                    throw new FileNotFoundException(string.Format(
                        UpdaterLocale.Text("数据文件缺失：{0}", "Data file is missing: {0}"), file.path));
                }

                if (!string.IsNullOrWhiteSpace(file.sha256) &&
                    !string.Equals(ComputeSha256(targetPath), file.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(string.Format(
                        UpdaterLocale.Text("数据文件校验失败：{0}", "Data file verification failed: {0}"), file.path));
                }
            }

            form.AppendLog(UpdaterLocale.Text("manifest 校验通过。", "Manifest verification passed."));
        }

        /// <summary>
        /// Turns forward slashes into the platform separator and strips leading separators, so
        /// Path.Combine never treats the path as rooted. Null becomes an empty path. Example:
        /// "/data/a.bin" becomes "data\a.bin" on Windows.
        /// </summary>
        private static string NormalizeRelativePath(string path)
        {
            return (path ?? string.Empty).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Combines the path with the root, canonicalizes it so ".." segments collapse, then
        /// requires the result to start with the root plus its trailing separator. Example:
        /// "../../x" resolves above the root and throws. An empty root falls back to the current
        /// directory.
        /// </summary>
        private static string ResolvePathInAppRoot(string appRootPath, string relativePath)
        {
            var rootPath = NormalizeDirectoryPath(string.IsNullOrEmpty(appRootPath) ? "." : appRootPath);
            var fullPath = Path.GetFullPath(Path.Combine(rootPath, NormalizeRelativePath(relativePath)));
            if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(string.Format(
                    UpdaterLocale.Text("文件路径超出安装目录：{0}", "File path is outside the install directory: {0}"),
                    relativePath));
            }

            return fullPath;
        }

        /// <summary>
        /// A per-file url wins. Otherwise base_url and the file path are trimmed and joined with
        /// exactly one slash. Example: base "root/" and path "/x/y.bin" give "root/x/y.bin".
        /// </summary>
        private static string BuildManifestFileDownloadUrl(ManifestModel manifest, ManifestFileItem file)
        {
            if (!string.IsNullOrWhiteSpace(file?.url))
            {
                return file.url;
            }

            var baseUrl = manifest?.base_url;
            var relativePath = file?.path;
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(relativePath))
            {
                throw new InvalidOperationException(UpdaterLocale.Text(
                    "manifest 缺少可用的文件下载地址。",
                    "The manifest does not contain a usable file download address."));
            }

            return string.Format("{0}/{1}",
                baseUrl.Trim().TrimEnd('/'),
                relativePath.Trim().TrimStart('/'));
        }

        /// <summary>
        /// Streams the response in 8 KB chunks into the target, creating or truncating it, and
        /// reports the cumulative byte count after each chunk. ContentLength is -1 when the server
        /// sends no length, and that value reaches the form unchanged. Errors from GetResponseAsync
        /// surface before the file is opened.
        /// </summary>
        private async Task DownloadFileAsync(string url, string targetPath)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException(UpdaterLocale.Text(
                    "下载地址为空。",
                    "The download address is empty."));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            var request = WebRequest.Create(url);
            using (var response = await request.GetResponseAsync())
            using (var stream = response.GetResponseStream())
            using (var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException(UpdaterLocale.Text(
                        "下载流为空。",
                        "The download stream is empty."));
                }

                var buffer = new byte[8192];
                var totalLength = response.ContentLength;
                long currentLength = 0;
                int readLength;
                while ((readLength = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, readLength);
                    currentLength += readLength;
                    form.SetBytesProgress(currentLength, totalLength);
                }
            }
        }

        /// <summary>
        /// Waits up to the timeout for the process to exit and returns either way. A process that
        /// no longer exists, or any other error, is swallowed, so this never throws.
        /// </summary>
        private static void WaitForProcessExit(int processId, int timeoutMs)
        {
            if (processId <= 0)
            {
                return;
            }

            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    process.WaitForExit(timeoutMs);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Frees and empties the install root before a full replace. It waits up to 15 s for the
        /// launcher, closes or kills other processes running from the root, then deletes everything
        /// except the running updater. An unset or missing root is a silent no-op, and
        /// CopyDirectory later creates the folders it needs.
        /// </summary>
        private void PrepareInstallDirectoryForFullReplace(StartupInstruction instruction, string packageDisplayName)
        {
            if (instruction == null || string.IsNullOrWhiteSpace(instruction.AppRootPath) || !Directory.Exists(instruction.AppRootPath))
            {
                return;
            }

            // If this is null, nothing is excluded from clearing, because ClearDirectoryContents
            // drops blank entries.
            var currentExecutablePath = Process.GetCurrentProcess().MainModule?.FileName;

            form.AppendLog(string.Format(UpdaterLocale.Text(
                "开始为 {0} 清理安装目录。",
                "Preparing the install directory for {0}."), packageDisplayName));

            WaitForProcessExit(instruction.ParentProcessId, 15000);
            EnsureNoProcessesLockingAppRoot(instruction.AppRootPath, currentExecutablePath);
            ClearDirectoryContents(instruction.AppRootPath, currentExecutablePath);
            form.AppendLog(UpdaterLocale.Text(
                "安装目录清理完成，开始写入新文件。",
                "The install directory has been cleaned. Writing new files."));
        }

        /// <summary>
        /// Escalates in two rounds. First it asks every process whose executable lies under the
        /// root to close its main window and waits up to 5 s. Then it kills the survivors and waits
        /// another 5 s. If any still remain, it throws with their names as name(pid), which stops
        /// the update before files are touched.
        /// </summary>
        private void EnsureNoProcessesLockingAppRoot(string appRootPath, string currentUpdaterPath)
        {
            var lockingProcesses = GetProcessesInDirectory(appRootPath, currentUpdaterPath);
            if (lockingProcesses.Count == 0)
            {
                return;
            }

            form.AppendLog(string.Format(
                UpdaterLocale.Text(
                    "检测到安装目录内仍有 {0} 个进程，正在尝试关闭。",
                    "Detected {0} running process(es) inside the install directory. Attempting to close them."),
                lockingProcesses.Count));

            foreach (var process in lockingProcesses)
            {
                TryCloseProcessWindow(process);
            }

            // Waits on the ids found in the first scan; processes started in the meantime are
            // caught by the rescan below.
            WaitForProcessesExit(lockingProcesses.Select(item => item.ProcessId).ToList(), 5000);

            var remainingProcesses = GetProcessesInDirectory(appRootPath, currentUpdaterPath);
            if (remainingProcesses.Count > 0)
            {
                form.AppendLog(UpdaterLocale.Text(
                    "仍有进程未退出，开始强制结束占用进程。",
                    "Some processes are still running. Forcing the locking processes to exit."));
                foreach (var process in remainingProcesses)
                {
                    TryKillProcess(process);
                }

                WaitForProcessesExit(remainingProcesses.Select(item => item.ProcessId).ToList(), 5000);
                remainingProcesses = GetProcessesInDirectory(appRootPath, currentUpdaterPath);
            }

            if (remainingProcesses.Count > 0)
            {
                var names = string.Join(", ", remainingProcesses.Select(item => item.DisplayName));
                throw new InvalidOperationException(string.Format(
                    UpdaterLocale.Text("以下进程仍在占用安装目录：{0}", "The following processes are still locking the install directory: {0}"),
                    names));
            }
        }

        /// <summary>
        /// Scans all running processes and keeps those whose executable path starts with the root
        /// plus separator. It skips this process and any other instance running from the updater's
        /// own path. A process whose details throw while being read is skipped by the empty catch,
        /// so it never blocks the update.
        /// </summary>
        private List<ProcessDescriptor> GetProcessesInDirectory(string appRootPath, string currentUpdaterPath)
        {
            var result = new List<ProcessDescriptor>();
            if (string.IsNullOrWhiteSpace(appRootPath) || !Directory.Exists(appRootPath))
            {
                return result;
            }

            var normalizedAppRoot = NormalizeDirectoryPath(appRootPath);
            var currentPid = Process.GetCurrentProcess().Id;
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // Every Process object from GetProcesses is disposed here whether it is kept
                    // or skipped; only its id and display name are retained.
                    using (process)
                    {
                        if (process.HasExited || process.Id == currentPid)
                        {
                            continue;
                        }

                        var executablePath = process.MainModule?.FileName;
                        if (string.IsNullOrWhiteSpace(executablePath))
                        {
                            continue;
                        }

                        var fullExecutablePath = Path.GetFullPath(executablePath);
                        if (!fullExecutablePath.StartsWith(normalizedAppRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(currentUpdaterPath) &&
                            string.Equals(fullExecutablePath, Path.GetFullPath(currentUpdaterPath), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        result.Add(new ProcessDescriptor
                        {
                            ProcessId = process.Id,
                            DisplayName = string.Format("{0}({1})", process.ProcessName, process.Id)
                        });
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Sends a close request to the main window without waiting. A process without a main
        /// window is unaffected and left for the kill round.
        /// </summary>
        private void TryCloseProcessWindow(ProcessDescriptor process)
        {
            if (process == null)
            {
                return;
            }

            try
            {
                using (var instance = Process.GetProcessById(process.ProcessId))
                {
                    if (!instance.HasExited)
                    {
                        instance.CloseMainWindow();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Terminates the process outright. Errors, such as an id that has already gone or denied
        /// access, are swallowed.
        /// </summary>
        private void TryKillProcess(ProcessDescriptor process)
        {
            if (process == null)
            {
                return;
            }

            try
            {
                using (var instance = Process.GetProcessById(process.ProcessId))
                {
                    if (!instance.HasExited)
                    {
                        instance.Kill();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Polls every 200 ms until all ids are gone or the timeout passes, blocking the calling
        /// thread instead of awaiting. It returns silently on timeout, and callers rescan to see
        /// what is left. Example: 5000 ms allows about 25 polls.
        /// </summary>
        private static void WaitForProcessesExit(List<int> processIds, int timeoutMs)
        {
            if (processIds == null || processIds.Count == 0)
            {
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                bool allExited = true;
                foreach (var processId in processIds)
                {
                    if (IsProcessAlive(processId))
                    {
                        allExited = false;
                        break;
                    }
                }

                if (allExited)
                {
                    return;
                }

                Task.Delay(200).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Any lookup failure, including an id that no longer exists, counts as not alive.
        /// </summary>
        private static bool IsProcessAlive(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    return !process.HasExited;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes every file below the folder except the excluded full paths and removes
        /// subfolders that end up empty; the folder itself is kept. Exclusions are compared after
        /// GetFullPath and without case, and blank entries are dropped.
        /// </summary>
        private void ClearDirectoryContents(string targetDirectory, params string[] excludedFilePaths)
        {
            if (string.IsNullOrWhiteSpace(targetDirectory) || !Directory.Exists(targetDirectory))
            {
                return;
            }

            var excludedPaths = new HashSet<string>(
                (excludedFilePaths ?? new string[0]).Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => Path.GetFullPath(path)),
                StringComparer.OrdinalIgnoreCase);

            foreach (var filePath in Directory.GetFiles(targetDirectory))
            {
                var fullFilePath = Path.GetFullPath(filePath);
                if (!excludedPaths.Contains(fullFilePath))
                {
                    DeleteFileWithRetry(fullFilePath);
                }
            }

            foreach (var directoryPath in Directory.GetDirectories(targetDirectory))
            {
                ClearDirectoryRecursively(directoryPath, excludedPaths);
            }
        }

        private bool ClearDirectoryRecursively(string directoryPath, HashSet<string> excludedPaths)
        {
            var hasExcludedChildren = false;

            foreach (var filePath in Directory.GetFiles(directoryPath))
            {
                var fullFilePath = Path.GetFullPath(filePath);
                if (excludedPaths.Contains(fullFilePath))
                {
                    hasExcludedChildren = true;
                    continue;
                }

                DeleteFileWithRetry(fullFilePath);
            }

            foreach (var childDirectory in Directory.GetDirectories(directoryPath))
            {
                if (ClearDirectoryRecursively(childDirectory, excludedPaths))
                {
                    hasExcludedChildren = true;
                }
            }

            if (!hasExcludedChildren && !Directory.EnumerateFileSystemEntries(directoryPath).Any())
            {
                DeleteDirectoryWithRetry(directoryPath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirrors the source tree into the target by substituting the source prefix in each path.
        /// It creates all folders first, then copies every file over any existing one. The one file
        /// matching the locked executable is not copied; its source and target are remembered for
        /// the deferred self-replace.
        /// </summary>
        private void CopyDirectory(string sourceDirectory, string targetDirectory, string lockedExecutablePath = null)
        {
            foreach (var sourceSubDirectory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                var targetSubDirectory = sourceSubDirectory.Replace(sourceDirectory, targetDirectory);
                Directory.CreateDirectory(targetSubDirectory);
            }

            foreach (var sourceFile in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                var targetFile = sourceFile.Replace(sourceDirectory, targetDirectory);
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));

                if (IsLockedSelfExecutable(lockedExecutablePath, targetFile))
                {
                    pendingSelfReplaceSourcePath = sourceFile;
                    pendingSelfReplaceTargetPath = targetFile;
                    form.AppendLog(UpdaterLocale.Text(
                        "检测到更新器自身文件，已改为退出后延迟替换。",
                        "Detected the updater executable. It will be replaced after exit."));
                    continue;
                }

                CopyFileWithRetry(sourceFile, targetFile);
            }
        }

        /// <summary>
        /// Clears attributes and deletes an existing target, then copies without overwrite. The
        /// whole sequence is retried on IO or access errors.
        /// </summary>
        private void CopyFileWithRetry(string sourcePath, string targetPath)
        {
            ExecuteFileOperationWithRetry(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                if (File.Exists(targetPath))
                {
                    File.SetAttributes(targetPath, FileAttributes.Normal);
                    File.Delete(targetPath);
                }

                File.Copy(sourcePath, targetPath, false);
            }, targetPath);
        }

        /// <summary>
        /// Resetting attributes lets read-only files be deleted; a file that is already missing
        /// counts as success.
        /// </summary>
        private void DeleteFileWithRetry(string filePath)
        {
            ExecuteFileOperationWithRetry(() =>
            {
                if (!File.Exists(filePath))
                {
                    return;
                }

                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
            }, filePath);
        }

        /// <summary>
        /// Non-recursive delete, which fails on a non-empty folder. ClearDirectoryRecursively calls
        /// it only after confirming the folder is empty.
        /// </summary>
        private void DeleteDirectoryWithRetry(string directoryPath)
        {
            ExecuteFileOperationWithRetry(() =>
            {
                if (!Directory.Exists(directoryPath))
                {
                    return;
                }

                Directory.Delete(directoryPath, false);
            }, directoryPath);
        }

        /// <summary>
        /// Runs the action up to FileOperationRetryCount times and retries only IOException and
        /// UnauthorizedAccessException; any other exception escapes at once. After the last failure
        /// it throws a new IOException naming the path, with the last error as inner exception.
        /// </summary>
        private void ExecuteFileOperationWithRetry(Action action, string targetPath)
        {
            Exception lastException = null;
            for (var attempt = 1; attempt <= FileOperationRetryCount; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    lastException = ex;
                    if (attempt == FileOperationRetryCount)
                    {
                        break;
                    }

                    // Blocking sleep: the calling thread is held for the whole delay.
                    Task.Delay(FileOperationRetryDelayMs).GetAwaiter().GetResult();
                }
            }

            throw new IOException(string.Format(
                UpdaterLocale.Text("文件操作失败：{0}", "File operation failed: {0}"),
                targetPath), lastException);
        }

        /// <summary>
        /// Canonicalizes the path and forces exactly one trailing separator, so a prefix check
        /// against "C:\app\" does not also match "C:\app2". Example: "C:\app/" and "C:\app" both
        /// become "C:\app\".
        /// </summary>
        private static string NormalizeDirectoryPath(string directoryPath)
        {
            var fullPath = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Builds temp\TempDirectoryName\prefix\yyyyMMddHHmmss from local time and creates it.
        /// Nothing in this class deletes these folders afterwards.
        /// </summary>
        private static string PrepareTempDirectory(string prefix)
        {
            var tempPath = Path.Combine(Path.GetTempPath(), UpdaterLocale.TempDirectoryName, prefix, DateTime.Now.ToString("yyyyMMddHHmmss"));
            Directory.CreateDirectory(tempPath);
            return tempPath;
        }

        /// <summary>
        /// The folder is created on every call, so the state and cache code can assume it exists.
        /// </summary>
        private static string GetStateDirectory()
        {
            var stateDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                UpdaterLocale.StateDirectoryName,
                "Updater");
            Directory.CreateDirectory(stateDirectory);
            return stateDirectory;
        }

        private static string GetManifestCacheDirectory()
        {
            var cacheDirectory = Path.Combine(GetStateDirectory(), "manifest_cache");
            Directory.CreateDirectory(cacheDirectory);
            return cacheDirectory;
        }

        /// <summary>
        /// Example: channel "beta" and version "1.2" give "beta_1.2_manifest.json". Blank values
        /// fall back to "release" and "unknown".
        /// </summary>
        private static string BuildManifestCacheFileName(string channel, string version)
        {
            var channelPart = MakeSafeFileName(channel, "release");
            var versionPart = MakeSafeFileName(version, "unknown");
            return channelPart + "_" + versionPart + "_manifest.json";
        }

        /// <summary>
        /// Trims the value, then replaces each character that is invalid in file names with an
        /// underscore; e.g. "a/b" becomes "a_b".
        /// </summary>
        private static string MakeSafeFileName(string value, string fallback)
        {
            var sanitized = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                sanitized = sanitized.Replace(invalidChar, '_');
            }

            return sanitized;
        }

        /// <summary>
        /// Returns the digest as 64 lowercase hex characters without separators; callers still
        /// compare without case.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var hash = sha256.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Compares without case. The error message names only the file name, not its full path.
        /// </summary>
        private static void VerifyFileHash(string path, string expectedHash)
        {
            var actualHash = ComputeSha256(path);
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(string.Format(
                    UpdaterLocale.Text("文件校验失败：{0}", "File verification failed: {0}"),
                    Path.GetFileName(path)));
            }
        }

        /// <summary>
        /// True only when both paths are set and resolve to the same full path, ignoring case.
        /// </summary>
        private static bool IsLockedSelfExecutable(string lockedExecutablePath, string targetPath)
        {
            if (string.IsNullOrWhiteSpace(lockedExecutablePath) || string.IsNullOrWhiteSpace(targetPath))
            {
                return false;
            }

            return string.Equals(
                Path.GetFullPath(lockedExecutablePath),
                Path.GetFullPath(targetPath),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Also requires the queued source file to still exist, because the script copies from it.
        /// </summary>
        private bool HasPendingSelfReplace()
        {
            return !string.IsNullOrWhiteSpace(pendingSelfReplaceSourcePath) &&
                   !string.IsNullOrWhiteSpace(pendingSelfReplaceTargetPath) &&
                   File.Exists(pendingSelfReplaceSourcePath);
        }

        /// <summary>
        /// Writes and starts a batch script that outlives this process. On each try it pauses about
        /// a second via ping and copies the new updater over the old one, repeating up to ten tries
        /// until the copy succeeds. It then starts the main executable with the skip argument if
        /// that file exists, deletes the new updater copy and deletes itself.
        /// </summary>
        private void LaunchDeferredSelfReplace(string mainExecutablePath)
        {
            var tempDirectory = PrepareTempDirectory("self_replace");
            var scriptPath = Path.Combine(tempDirectory, "replace_updater.cmd");
            var newUpdaterPath = pendingSelfReplaceSourcePath;
            var targetUpdaterPath = pendingSelfReplaceTargetPath;
            var script = "@echo off\n" +
                         "setlocal\n" +
                         "set /a retry=0\n" +
                         ":retry\n" +
                         "set /a retry+=1\n" +
                         "ping 127.0.0.1 -n 2 >nul\n" +
                         "copy /y \"" + newUpdaterPath + "\" \"" + targetUpdaterPath + "\" >nul\n" +
                         "if errorlevel 1 (\n" +
                         "  if %retry% LSS 10 goto retry\n" +
                         ")\n" +
                         "if exist \"" + mainExecutablePath + "\" start \"\" \"" + mainExecutablePath + "\" " + SkipStartupUpdateArgument + "\n" +
                         "del /f /q \"" + newUpdaterPath + "\" >nul 2>nul\n" +
                         "del /f /q \"%~f0\" >nul 2>nul";
            File.WriteAllText(scriptPath, script, Encoding.Default);

            // Shell execution runs the .cmd through its file association. This process then closes
            // via CloseLater, releasing the old executable for the script's copy.
            Process.Start(new ProcessStartInfo
            {
                FileName = scriptPath,
                UseShellExecute = true,
                WorkingDirectory = tempDirectory
            });
        }

        /// <summary>
        /// A null or blank path launches nothing. A pending self-replace takes priority and starts
        /// even before the existence check below, because the script performs its own check.
        /// </summary>
        private void LaunchMainExecutable(string mainExecutablePath)
        {
            if (string.IsNullOrWhiteSpace(mainExecutablePath))
            {
                return;
            }

            if (HasPendingSelfReplace())
            {
                LaunchDeferredSelfReplace(mainExecutablePath);
                return;
            }

            if (!File.Exists(mainExecutablePath))
            {
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = mainExecutablePath,
                Arguments = SkipStartupUpdateArgument,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(mainExecutablePath)
            });
        }

        /// <summary>
        /// Applies only when an app update was required and the main executable exists. It then
        /// starts that executable with the fallback argument and returns true, so failures of a
        /// data-only update never take this path.
        /// </summary>
        private bool TryStartAutoUpdaterFallback(StartupInstruction instruction)
        {
            if (instruction == null || !instruction.IsAppUpdateRequired)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(instruction.MainExecutablePath) || !File.Exists(instruction.MainExecutablePath))
            {
                return false;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = instruction.MainExecutablePath,
                Arguments = "--fallback-autoupdater",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(instruction.MainExecutablePath)
            });
            return true;
        }

        /// <summary>
        /// Continuing is allowed only when neither stage is marked forced, even if only one stage
        /// was requested.
        /// </summary>
        private bool CanContinueAfterFailure(StartupInstruction instruction)
        {
            return instruction != null && !instruction.IsAppForceUpdate && !instruction.IsDataForceUpdate;
        }

        /// <summary>
        /// Asks the launcher's main window to close without waiting. Any error, such as the id no
        /// longer existing, is ignored.
        /// </summary>
        private static void TryCloseLauncherWindow(int processId)
        {
            try
            {
                var process = Process.GetProcessById(processId);
                if (!process.HasExited)
                {
                    process.CloseMainWindow();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the downloaded manifest into the cache folder, replacing an earlier copy for the
        /// same channel and version. It returns the cache path, or null when there is nothing to
        /// copy.
        /// </summary>
        private string CacheManifestFile(StartupInstruction instruction, string manifestPath, string dataVersion)
        {
            if (instruction == null || string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
            {
                return null;
            }

            var cacheFileName = BuildManifestCacheFileName(instruction.Channel, dataVersion);
            var cachePath = Path.Combine(GetManifestCacheDirectory(), cacheFileName);
            File.Copy(manifestPath, cachePath, true);
            return cachePath;
        }

        /// <summary>
        /// Marks each requested stage as failed with the payload's version, or an empty string when
        /// absent, plus a local timestamp. Other keys in state.json are kept because the file is
        /// loaded first.
        /// </summary>
        private void PersistFailureState(StartupInstruction instruction)
        {
            if (instruction == null)
            {
                return;
            }

            var state = LoadStateObject();
            var updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            if (instruction.IsAppUpdateRequired)
            {
                state["last_failed_app_version"] = (string)instruction.Payload?["app"]?["version"] ?? string.Empty;
                state["last_failed_app_update_time"] = updateTime;
            }

            if (instruction.IsDataUpdateRequired)
            {
                state["last_failed_data_version"] = (string)instruction.Payload?["data_package"]?["version"] ?? string.Empty;
                state["last_failed_data_update_time"] = updateTime;
            }

            SaveStateObject(state);
        }

        /// <summary>
        /// Blanks only the markers of the stages this instruction requested, so an earlier failure
        /// of the other stage stays recorded.
        /// </summary>
        private void ClearFailureState(StartupInstruction instruction)
        {
            if (instruction == null)
            {
                return;
            }

            var state = LoadStateObject();

            if (instruction.IsAppUpdateRequired)
            {
                state["last_failed_app_version"] = string.Empty;
                state["last_failed_app_update_time"] = string.Empty;
            }

            if (instruction.IsDataUpdateRequired)
            {
                state["last_failed_data_version"] = string.Empty;
                state["last_failed_data_update_time"] = string.Empty;
            }

            SaveStateObject(state);
        }

        /// <summary>
        /// A missing, empty or unparsable state file yields an empty object, so a corrupt file is
        /// replaced wholesale on the next save.
        /// </summary>
        private static JObject LoadStateObject()
        {
            var stateFilePath = Path.Combine(GetStateDirectory(), "state.json");
            if (!File.Exists(stateFilePath))
            {
                return new JObject();
            }

            try
            {
                return JsonConvert.DeserializeObject<JObject>(File.ReadAllText(stateFilePath)) ?? new JObject();
            }
            catch
            {
                return new JObject();
            }
        }

        /// <summary>
        /// Overwrites state.json with indented JSON; a null state writes an empty object.
        /// </summary>
        private static void SaveStateObject(JObject state)
        {
            var stateFilePath = Path.Combine(GetStateDirectory(), "state.json");
            File.WriteAllText(stateFilePath, JsonConvert.SerializeObject(state ?? new JObject(), Formatting.Indented));
        }

        /// <summary>
        /// Records the applied data package details and clears the data failure markers, keeping
        /// unrelated keys by loading first. The threshold falls back to 20, matching the value used
        /// for the download decision.
        /// </summary>
        private void SaveState(StartupInstruction instruction, JObject dataPackage, string manifestCachePath)
        {
            var state = LoadStateObject();
            state["data_version"] = (string)dataPackage?["version"];
            state["channel"] = instruction.Channel;
            state["update_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            state["last_integrity_check_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            state["manifest_url"] = (string)dataPackage?["manifest_url"];
            state["manifest_sha256"] = (string)dataPackage?["manifest_sha256"];
            state["full_zip_url"] = (string)dataPackage?["full_zip_url"];
            state["full_zip_sha256"] = (string)dataPackage?["full_zip_sha256"];
            state["zip_threshold"] = (int?)dataPackage?["zip_threshold"] ?? 20;
            state["manifest_cache_path"] = manifestCachePath;
            state["cached_manifest_version"] = (string)dataPackage?["version"];
            state["last_failed_data_version"] = string.Empty;
            state["last_failed_data_update_time"] = string.Empty;
            SaveStateObject(state);
        }

        /// <summary>
        /// Returns to the caller at once; the form closes about 1.2 s later.
        /// </summary>
        private async void CloseLater()
        {
            await Task.Delay(1200);
            form.Close();
        }
    }
}
