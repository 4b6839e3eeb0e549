/*
 * Compares a version fetched from the server with the service version stored in the registry, and
 * applies the patch only when the fetched version is newer. Applying it means downloading and
 * extracting a zip, stopping the monitored Windows service, backing up the install folder,
 * overwriting it with the patch files, writing the new version to the registry, and restarting the
 * service. If the service fails to start or is not running afterwards, the install folder and
 * registry version are restored from the backup and the service is started again. Each run works
 * in its own temp folder under TempUpdatePath, which is always deleted at the end; when enabled,
 * the backup is first moved into a Backups archive that is pruned by age. The service name is the
 * first MonitoredServices entry, or "TeamCareService" when the list is null.
 */
using SellaVo.Configuration;
using SellaVo.Models.DTOs;
using SellaVo.Models.Enums;
using SellaVo.Services.Core;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using Serilog;
using System.IO.Compression;
using System.ServiceProcess;

namespace SellaVo.Services.Updates;

/// <summary>
/// Service for applying lightweight patch updates
/// </summary>
public sealed class PatchUpdateService
{
    private readonly AppOptions _options;
    private readonly IHttpClientFactory _httpFactory;
    private readonly TeamCareApiClient _apiClient;
    private readonly ILogger _logger;

    public PatchUpdateService(
        IOptions<AppOptions> options,
        IHttpClientFactory httpFactory,
        TeamCareApiClient apiClient,
        ILogger logger)
    {
        _options = options.Value;
        _httpFactory = httpFactory;
        _apiClient = apiClient;
        _logger = logger.ForContext<PatchUpdateService>();
    }

    /// <summary>
    /// Check for and apply patch updates
    /// </summary>
    public async Task<bool> CheckAndApplyPatchAsync(CancellationToken ct)
    {
        // Returns true only when the patch was applied and the service was confirmed running. A
        // missing registry version, no newer patch, or any failure gives false.
        try
        {
            var currentVersion = GetCurrentServiceVersion();
            if (currentVersion == null)
            {
                _logger.Warning("Could not determine current service version");
                return false;
            }

            var patchVersion = await GetAvailablePatchVersionAsync(ct);

            // Versions compare component by component, so 1.2.10 is newer than 1.2.9. An equal or
            // older server version, or one that failed to fetch or parse (null), ends the run
            // before anything is reported.
            if (patchVersion == null || patchVersion <= currentVersion)
            {
                _logger.Information(
                    "No newer patch available (Current: {Current}, Patch: {Patch})",
                    currentVersion, patchVersion);
                return false;
            }

            _logger.Information(
                "Patch update available: {Current} → {Patch}",
                currentVersion, patchVersion);

            // Report patch update starting
            await _apiClient.SendUpdateStatusAsync(new UpdateStatusDto
            {
                MachineName = Environment.MachineName,
                Timestamp = DateTime.UtcNow,
                Status = "Started",
                UpdateType = UpdateType.Patch,
                CurrentVersion = currentVersion.ToString(),
                TargetVersion = patchVersion.ToString()
            }, ct);

            // The Started report is sent before this call and the result report after it, both
            // with the same current and target versions. The result status is Completed or Failed
            // according to the returned flag.
            var success = await DownloadAndApplyPatchAsync(currentVersion, patchVersion, ct);

            // Report patch update result
            await _apiClient.SendUpdateStatusAsync(new UpdateStatusDto
            {
                MachineName = Environment.MachineName,
                Timestamp = DateTime.UtcNow,
                Status = success ? "Completed" : "Failed",
                UpdateType = UpdateType.Patch,
                CurrentVersion = currentVersion.ToString(),
                TargetVersion = patchVersion.ToString()
            }, ct);

            return success;
        }
        catch (Exception ex)
        {
            // This catch handles exceptions outside DownloadAndApplyPatchAsync's own catch, such
            // as a failing status report. If the alert call itself throws, that exception leaves
            // this method instead of false being returned.
            _logger.Error(ex, "Error during patch update process");

            // Alert on failure
            await _apiClient.SendAlertAsync(new AlertDto
            {
                AlertType = AlertType.UpdateFailed,
                Severity = AlertSeverity.High,
                Message = "Patch update failed",
                Details = ex.ToString()
            }, ct);

            return false;
        }
    }

    /// <summary>
    /// Download patch and apply it to existing installation
    /// </summary>
    private async Task<bool> DownloadAndApplyPatchAsync(
        Version currentVersion,
        Version patchVersion,
        CancellationToken ct)
    {
        // The install path comes from the registry or the expanded default path. A folder that
        // does not exist ends the run before anything is downloaded or stopped.
        var serviceInstallPath = GetServiceInstallPath();
        if (string.IsNullOrEmpty(serviceInstallPath) || !Directory.Exists(serviceInstallPath))
        {
            _logger.Error("Service install path not found: {Path}", serviceInstallPath);
            return false;
        }

        // The GUID suffix gives each attempt its own folder, for example Patch_1.2.3_ followed by
        // 32 hex digits, so a leftover folder from an earlier run cannot clash. The backup lives
        // inside this folder until the finally block archives or deletes it.
        var tempDir = Path.Combine(
            AppOptions.GetExpandedPath(_options.TempUpdatePath),
            $"Patch_{patchVersion}_{Guid.NewGuid():N}");

        var backupDir = Path.Combine(tempDir, "Backup");
        string patchFilePath = string.Empty;
        var originalVersion = currentVersion;
        // originalVersion is used for the restore and the archive name. backupCreated tells the
        // catch block whether the install folder may be restored from backup or only restarted.
        var backupCreated = false;

        try
        {
            // Create directories
            Directory.CreateDirectory(tempDir);
            Directory.CreateDirectory(backupDir);

            // Step 1: Download patch package
            var downloader = _httpFactory.CreateClient("FileDownloader");

            var patchFileName = $"patch_v{patchVersion}.zip";
            // No separator is inserted before the file name. With PmsType X, endpoint patches/ and
            // version 1.2.3, the result is X/patches/patch_v1.2.3.zip.
            var patchDownloadEndpoint = _options.PmsType + "/" + _options.PatchDownloadEndpoint + patchFileName;

            _logger.Information(
                "Downloading patch from {Url}", patchDownloadEndpoint);

            patchFilePath = Path.Combine(tempDir, patchFileName);

            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory. A non-success status throws before the file is created.
            using (var response = await downloader.GetAsync(patchDownloadEndpoint,
                HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();

                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                await using var fileStream = File.Create(patchFilePath);
                await stream.CopyToAsync(fileStream, ct);
            }

            _logger.Information(
                "Patch downloaded: {Size} bytes",
                new FileInfo(patchFilePath).Length);

            // Step 2: Extract patch
            var extractDir = Path.Combine(tempDir, "Extract");
            // A corrupt archive throws into the catch below. Because backupCreated is still false,
            // only StartServiceAsync runs there, and it returns at once when the service is
            // already running.
            ZipFile.ExtractToDirectory(patchFilePath, extractDir);
            _logger.Debug("Patch extracted to {Path}", extractDir);

            // Verify patch contents
            if (!ValidatePatchContents(extractDir))
            {
                // Validation rejects only an archive with no files. Returning here leaves the
                // service untouched, and the finally block still removes the temp folder,
                // archiving the empty backup folder when backups are enabled.
                _logger.Error("Patch validation failed");
                return false;
            }

            // Step 3: Stop service
            _logger.Information(
                "Stopping {ServiceName} for patch application",
                _options.MonitoredServices?[0] ?? "TeamCareService");

            // StopServiceAsync reports false instead of throwing, including when the service does
            // not stop within ServiceStopTimeoutSeconds.
            var stopped = await StopServiceAsync(
                _options.MonitoredServices?[0] ?? "TeamCareService", ct);

            if (!stopped)
            {
                _logger.Error("Failed to stop service");
                // Nothing was changed yet; the service must not be left stopped.
                await StartServiceAsync(
                    _options.MonitoredServices?[0] ?? "TeamCareService", ct);
                return false;
            }

            // Step 4: Backup current files
            _logger.Information("Creating backup of current files and subdirectories");
            // The backup copies the whole install tree except top-level Backups, Temp and Logs
            // folders, and must finish before any patch file is written. backupCreated is set only
            // after it succeeds, so a partial backup is never restored.
            BackupFilesRecursive(serviceInstallPath, backupDir);
            backupCreated = true;

            // Step 5: Copy new files (overwrite with recursive directory copy)
            _logger.Information("Applying patch files (including subdirectories)");
            // Patch files overwrite files with the same name and add new ones. Files missing from
            // the patch stay in place, and a root patch_manifest.json is not copied.
            CopyPatchFilesRecursive(extractDir, serviceInstallPath);

            // Step 6: Update version in registry
            _logger.Information(
                "Updating service registry version: {OldVersion} → {NewVersion}",
                originalVersion, patchVersion);

            // A registry write failure throws into the catch block, which restores the backup
            // while the service is still stopped.
            UpdateServiceVersionInRegistry(patchVersion);

            // Step 7: Start service
            _logger.Information(
                "Starting {ServiceName}",
                _options.MonitoredServices?[0] ?? "TeamCareService");

            var started = await StartServiceAsync(
                _options.MonitoredServices?[0] ?? "TeamCareService", ct);

            if (!started)
            {
                _logger.Error("Failed to start service after patch - ROLLING BACK");
                // The service may still be starting or running; stop it so its files are free.
                await StopServiceAsync(
                    _options.MonitoredServices?[0] ?? "TeamCareService", ct);
                // The restore clears the install folder, copies the backup back and resets the
                // registry version. If it throws, control reaches the outer catch, where a second
                // restore is attempted.
                RollbackPatchRecursive(backupDir, serviceInstallPath, originalVersion);
                await StartServiceAsync(
                    _options.MonitoredServices?[0] ?? "TeamCareService", ct);
                return false;
            }

            // Step 8: Verify service is running
            await Task.Delay(5000, ct);
            using (var sc = new ServiceController(
                _options.MonitoredServices?[0] ?? "TeamCareService"))
            {
                sc.Refresh();
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    _logger.Error("Service started but not running - ROLLING BACK");
                    await StopServiceAsync(
                        _options.MonitoredServices?[0] ?? "TeamCareService", ct);
                    RollbackPatchRecursive(backupDir, serviceInstallPath, originalVersion);
                    await StartServiceAsync(
                        _options.MonitoredServices?[0] ?? "TeamCareService", ct);
                    return false;
                }
            }

            _logger.Information("✓ Patch applied successfully: {Version}", patchVersion);

            // This alert is inside the try block, so an exception from it is handled like a failed
            // apply, with a restore and restart.
            await _apiClient.SendAlertAsync(new AlertDto
            {
                AlertType = AlertType.PatchApplied,
                Severity = AlertSeverity.Info,
                Message = $"Patch {patchVersion} applied successfully"
            }, ct);

            return true;
        }
        catch (Exception ex)
        {
            // This catch covers failures in the download, extraction, copy and registry steps, and
            // cancellation. The backup is restored only once it is complete, but a restart is
            // attempted whenever the backup folder exists, which is from the start of the try
            // onward.
            _logger.Error(ex, "Error applying patch - attempting rollback");

            // Attempt rollback
            if (Directory.Exists(backupDir))
            {
                try
                {
                    if (backupCreated)
                    {
                        RollbackPatchRecursive(backupDir, serviceInstallPath, originalVersion);
                    }
                    // The restart runs even when there is no restore, because an exception after
                    // the stop step would otherwise leave the service stopped.
                    await StartServiceAsync(
                        _options.MonitoredServices?[0] ?? "TeamCareService", ct);
                }
                catch (Exception rollbackEx)
                {
                    _logger.Fatal(rollbackEx, "CRITICAL: Rollback failed! Manual intervention required!");

                    // This alert carries both exception texts. If it throws, the exception
                    // propagates to CheckAndApplyPatchAsync after the finally block has run.
                    await _apiClient.SendAlertAsync(new AlertDto
                    {
                        AlertType = AlertType.UpdateFailed,
                        Severity = AlertSeverity.Critical,
                        Message = "Patch rollback failed - manual intervention required",
                        Details = $"Original: {ex}\nRollback: {rollbackEx}"
                    }, ct);
                }
            }

            return false;
        }
        finally
        {
            // Cleanup: Move backup to archive, delete temp
            try
            {
                // Cleanup runs on every path, including the early returns. Its errors are only
                // logged, so they never change the returned result.
                if (Directory.Exists(tempDir))
                {
                    // Save backup to archive
                    if (_options.PatchBackupEnabled && Directory.Exists(backupDir))
                    {
                        var backupArchivePath = Path.Combine(
                            AppOptions.GetExpandedPath(_options.TempUpdatePath),
                            "Backups");

                        Directory.CreateDirectory(backupArchivePath);

                        // The name combines the pre-patch version with a 14-digit UTC timestamp to
                        // the second. If the target already exists, Directory.Move throws, the
                        // cleanup catch logs it, and the temp folder stays on disk.
                        var backupName = $"Backup_{originalVersion}_{DateTime.UtcNow:yyyyMMddHHmmss}";
                        var backupTarget = Path.Combine(backupArchivePath, backupName);

                        Directory.Move(backupDir, backupTarget);
                        _logger.Information("Backup archived to {Path}", backupTarget);

                        // Clean up old backups
                        CleanOldBackups(backupArchivePath);
                    }

                    // The recursive delete removes the download and extracted files. If the backup
                    // was not archived, it is deleted along with them.
                    Directory.Delete(tempDir, true);
                }
            }
            catch (Exception cleanupEx)
            {
                _logger.Warning(cleanupEx, "Error cleaning up temp files");
            }
        }
    }

    /// <summary>
    /// Backup all files and subdirectories from source to target
    /// </summary>
    private void BackupFilesRecursive(string sourceDir, string backupDir)
    {
        // fileCount and dirCount are passed by ref through the recursive helpers, so the log shows
        // totals for the whole tree. Each copied subdirectory at any depth is counted once, and
        // the root is not counted.
        int fileCount = 0;
        int dirCount = 0;

        try
        {
            // Create backup directory
            Directory.CreateDirectory(backupDir);

            // Backup files in root
            var rootFiles = Directory.GetFiles(sourceDir);
            foreach (var file in rootFiles)
            {
                var fileName = Path.GetFileName(file);
                var backupFilePath = Path.Combine(backupDir, fileName);

                File.Copy(file, backupFilePath, overwrite: true);
                fileCount++;
            }

            // Backup all subdirectories
            var subdirs = Directory.GetDirectories(sourceDir);
            foreach (var subdir in subdirs)
            {
                var subdirName = Path.GetFileName(subdir);

                // Skip backup, temp and log directories
                if (subdirName.Equals("Backups", StringComparison.OrdinalIgnoreCase) ||
                    subdirName.Equals("Temp", StringComparison.OrdinalIgnoreCase) ||
                    subdirName.Equals("Logs", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Debug("Skipping backup of {Dir}", subdirName);
                    continue;
                }

                var backupSubdirPath = Path.Combine(backupDir, subdirName);
                BackupDirectoryRecursive(subdir, backupSubdirPath, ref fileCount, ref dirCount);
                dirCount++;
            }

            _logger.Information("Backed up {Files} files in {Dirs} directories", fileCount, dirCount);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error during recursive backup");
            // The exception is rethrown, so backupCreated in the caller stays false and no partial
            // backup is restored.
            throw;
        }
    }

    /// <summary>
    /// Recursively backup a single directory and all its contents
    /// </summary>
    private void BackupDirectoryRecursive(string sourceDir, string backupDir, ref int fileCount, ref int dirCount)
    {
        // The destination is created before copying, so empty source folders are reproduced in the
        // backup too.
        Directory.CreateDirectory(backupDir);

        // Backup files in this directory
        var files = Directory.GetFiles(sourceDir);
        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            var backupFilePath = Path.Combine(backupDir, fileName);
            File.Copy(file, backupFilePath, overwrite: true);
            fileCount++;
        }

        // Backup subdirectories
        var subdirs = Directory.GetDirectories(sourceDir);
        foreach (var subdir in subdirs)
        {
            var subdirName = Path.GetFileName(subdir);
            var backupSubdirPath = Path.Combine(backupDir, subdirName);
            BackupDirectoryRecursive(subdir, backupSubdirPath, ref fileCount, ref dirCount);
            dirCount++;
        }
    }

    /// <summary>
    /// Copy patch files to target directory with overwrite
    /// </summary>
    private void CopyPatchFilesRecursive(string sourceDir, string targetDir)
    {
        int fileCount = 0;
        int dirCount = 0;

        try
        {
            // First, copy all files in root directory
            var rootFiles = Directory.GetFiles(sourceDir)
                .Where(f => !f.EndsWith("patch_manifest.json", StringComparison.OrdinalIgnoreCase));

            // The filter checks the end of the full path, so any root file whose name ends in
            // patch_manifest.json is skipped. Manifests inside subfolders are still copied.
            foreach (var file in rootFiles)
            {
                var fileName = Path.GetFileName(file);
                var targetFilePath = Path.Combine(targetDir, fileName);

                File.Copy(file, targetFilePath, overwrite: true);
                _logger.Debug("Copied: {File}", fileName);
                fileCount++;
            }

            // Then, copy subdirectories recursively
            var subdirs = Directory.GetDirectories(sourceDir);
            foreach (var subdir in subdirs)
            {
                var subdirName = Path.GetFileName(subdir);
                var targetSubdirPath = Path.Combine(targetDir, subdirName);

                // Subfolders are merged into existing ones with the same name: missing folders are
                // created, files are overwritten, and nothing is deleted.
                CopyDirectoryRecursive(subdir, targetSubdirPath, ref fileCount, ref dirCount);
                dirCount++;
            }

            _logger.Information("Copied {Files} files in {Dirs} directories", fileCount, dirCount);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error during recursive copy");
            // The exception is rethrown into the outer catch, which restores the backup because
            // backupCreated is already true.
            throw;
        }
    }

    /// <summary>
    /// Recursively copy a directory and all its contents
    /// </summary>
    private void CopyDirectoryRecursive(string sourceDir, string targetDir, ref int fileCount, ref int dirCount)
    {
        Directory.CreateDirectory(targetDir);

        // Copy all files in this directory
        var files = Directory.GetFiles(sourceDir);
        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            var targetFilePath = Path.Combine(targetDir, fileName);

            File.Copy(file, targetFilePath, overwrite: true);
            // The logged path shows only the immediate parent folder and the file name, not the
            // full path relative to the patch root.
            _logger.Debug("Copied: {RelPath}", Path.Combine(Path.GetFileName(sourceDir), fileName));
            fileCount++;
        }

        // Process subdirectories
        var subdirs = Directory.GetDirectories(sourceDir);
        foreach (var subdir in subdirs)
        {
            var subdirName = Path.GetFileName(subdir);
            var targetSubdirPath = Path.Combine(targetDir, subdirName);

            CopyDirectoryRecursive(subdir, targetSubdirPath, ref fileCount, ref dirCount);
            dirCount++;
        }
    }

    /// <summary>
    /// Rollback from backup - restore all files and directories
    /// </summary>
    private void RollbackPatchRecursive(string backupDir, string targetDir, Version originalVersion)
    {
        _logger.Warning("ROLLING BACK PATCH - Restoring all files and subdirectories");

        try
        {
            // The order matters: clearing first removes files the patch added, which copying the
            // backup alone would leave behind. The registry version is reset only after every file
            // has been copied back.
            int fileCount = 0;
            int dirCount = 0;

            // Clear current directory
            ClearTargetDirectory(targetDir);

            // Restore all from backup
            // First restore files in root
            var backupFiles = Directory.GetFiles(backupDir);
            foreach (var file in backupFiles)
            {
                var fileName = Path.GetFileName(file);
                var targetFilePath = Path.Combine(targetDir, fileName);

                File.Copy(file, targetFilePath, overwrite: true);
                fileCount++;
            }

            // Then restore subdirectories
            var backupSubdirs = Directory.GetDirectories(backupDir);
            foreach (var subdir in backupSubdirs)
            {
                var subdirName = Path.GetFileName(subdir);
                var targetSubdirPath = Path.Combine(targetDir, subdirName);

                RestoreDirectoryRecursive(subdir, targetSubdirPath, ref fileCount, ref dirCount);
                dirCount++;
            }

            // Restore original version in registry
            UpdateServiceVersionInRegistry(originalVersion);

            _logger.Warning(
                "Rollback completed - restored {Files} files in {Dirs} directories to version {Version}",
                fileCount, dirCount, originalVersion);
        }
        catch (Exception ex)
        {
            _logger.Fatal(ex, "CRITICAL: Rollback failed!");
            // The exception is rethrown. From the outer catch it triggers the Critical alert. From
            // the not-started and not-running branches it reaches the outer catch first.
            throw;
        }
    }

    /// <summary>
    /// Recursively restore directory from backup
    /// </summary>
    private void RestoreDirectoryRecursive(string backupDir, string targetDir, ref int fileCount, ref int dirCount)
    {
        // Each folder removed by ClearTargetDirectory is recreated before its files are copied
        // back, including empty folders.
        Directory.CreateDirectory(targetDir);

        // Restore files in this directory
        var files = Directory.GetFiles(backupDir);
        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            var targetFilePath = Path.Combine(targetDir, fileName);

            File.Copy(file, targetFilePath, overwrite: true);
            fileCount++;
        }

        // Restore subdirectories
        var subdirs = Directory.GetDirectories(backupDir);
        foreach (var subdir in subdirs)
        {
            var subdirName = Path.GetFileName(subdir);
            var targetSubdirPath = Path.Combine(targetDir, subdirName);

            RestoreDirectoryRecursive(subdir, targetSubdirPath, ref fileCount, ref dirCount);
            dirCount++;
        }
    }

    /// <summary>
    /// Clear target directory before restoring from backup
    /// </summary>
    private void ClearTargetDirectory(string targetDir)
    {
        // Each file and folder is deleted separately and a failure is only logged. A locked item
        // stays in place and the restore continues. A failure to list the folder at all is logged
        // as a warning.
        try
        {
            // Delete all files in root
            var files = Directory.GetFiles(targetDir);
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "Could not delete {File}", Path.GetFileName(file));
                }
            }

            // Delete all subdirectories except Logs, Backups and Temp
            var subdirs = Directory.GetDirectories(targetDir);
            foreach (var subdir in subdirs)
            {
                var subdirName = Path.GetFileName(subdir);

                // We DO delete subdirectories before restoring
                // since backup should have all the correct versions
                if (!subdirName.Equals("Logs", StringComparison.OrdinalIgnoreCase) &&
                    !subdirName.Equals("Backups", StringComparison.OrdinalIgnoreCase) &&
                    !subdirName.Equals("Temp", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Directory.Delete(subdir, recursive: true);
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, "Could not delete directory {Dir}", subdirName);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error clearing target directory");
        }
    }

    /// <summary>
    /// Clean up old backups based on retention policy
    /// </summary>
    private void CleanOldBackups(string backupDir)
    {
        try
        {
            // An archive is deleted when its folder creation time is earlier than now minus
            // PatchBackupRetentionDays. With 7 days, archives older than a week go; with 0, every
            // archive created before this moment goes, including the one just moved in. Any error
            // stops the pruning and is logged at Debug level only.
            var cutoffDate = DateTime.UtcNow.AddDays(-_options.PatchBackupRetentionDays);

            var oldBackups = Directory.GetDirectories(backupDir);

            foreach (var backup in oldBackups)
            {
                var dirInfo = new DirectoryInfo(backup);
                if (dirInfo.CreationTimeUtc < cutoffDate)
                {
                    Directory.Delete(backup, recursive: true);
                    _logger.Debug("Deleted old backup: {Dir}", dirInfo.Name);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Error cleaning old backups");
        }
    }

    /// <summary>
    /// Validate patch contents
    /// </summary>
    private bool ValidatePatchContents(string extractDir)
    {
        // Files in all subfolders are counted, so a zip holding only nested files passes; only an
        // archive with no files at all fails.
        var files = Directory.GetFiles(extractDir, "*.*", SearchOption.AllDirectories);
        if (files.Length == 0)
        {
            _logger.Error("Patch contains no files!");
            return false;
        }

        // Check for manifest
        var manifestPath = Path.Combine(extractDir, "patch_manifest.json");
        // The manifest is neither required nor read; its presence is only logged.
        if (File.Exists(manifestPath))
        {
            _logger.Debug("Patch manifest found");
        }

        return true;
    }

    /// <summary>
    /// Stop a Windows service gracefully
    /// </summary>
    private async Task<bool> StopServiceAsync(string serviceName, CancellationToken ct)
    {
        try
        {
            // A service that is already stopped counts as success. A missing service, or a stop
            // that does not reach Stopped within ServiceStopTimeoutSeconds, throws inside this try
            // and returns false.
            using var sc = new ServiceController(serviceName);

            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                return true;
            }

            sc.Stop();
            sc.WaitForStatus(
                ServiceControllerStatus.Stopped,
                TimeSpan.FromSeconds(_options.ServiceStopTimeoutSeconds));

            // A further 2-second pause follows the Stopped state. Cancellation during the pause is
            // caught like any other error, so it yields false instead of propagating.
            await Task.Delay(2000, ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error stopping service {ServiceName}", serviceName);
            return false;
        }
    }

    /// <summary>
    /// Start a Windows service
    /// </summary>
    private async Task<bool> StartServiceAsync(string serviceName, CancellationToken ct)
    {
        try
        {
            // Works like StopServiceAsync: an already running service counts as success. A start
            // that does not reach Running within ServiceStartTimeoutSeconds, or any exception
            // including cancellation, yields false.
            using var sc = new ServiceController(serviceName);

            if (sc.Status == ServiceControllerStatus.Running)
            {
                return true;
            }

            sc.Start();
            sc.WaitForStatus(
                ServiceControllerStatus.Running,
                TimeSpan.FromSeconds(_options.ServiceStartTimeoutSeconds));

            await Task.Delay(2000, ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error starting service {ServiceName}", serviceName);
            return false;
        }
    }

    /// <summary>
    /// Get the available patch version from server
    /// </summary>
    private async Task<Version?> GetAvailablePatchVersionAsync(CancellationToken ct)
    {
        // The URL is built like the download URL. The response body is trimmed before parsing, so
        // a body of 1.4.2 followed by a newline parses as 1.4.2.
        string patchVersionEndpoint = _options.PmsType + "/" + _options.PatchVersionEndpoint;

        try
        {
            var client = _httpFactory.CreateClient("VersionClient");
            var versionText = (await client.GetStringAsync(patchVersionEndpoint, ct)).Trim();
            if (Version.TryParse(versionText, out var version))
            {
                return version;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error fetching patch version from {Endpoint}", patchVersionEndpoint);
        }

        // An unparsable body or any request error yields null, which the caller treats as no patch
        // available.
        return null;
    }

    /// <summary>
    /// Get the current service version from registry
    /// </summary>
    private Version? GetCurrentServiceVersion()
    {
        try
        {
            // A missing key, a missing value or unparsable text yields null, which stops
            // CheckAndApplyPatchAsync before any server call.
            using var key = Registry.LocalMachine.OpenSubKey(_options.ServiceRegistryPath);
            var versionStr = key?.GetValue(_options.ServiceVersionRegistryKey)?.ToString();

            if (!string.IsNullOrEmpty(versionStr) && Version.TryParse(versionStr, out var version))
            {
                return version;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error reading service version from registry");
        }

        return null;
    }

    /// <summary>
    /// Get the service installation path from registry
    /// </summary>
    private string? GetServiceInstallPath()
    {
        try
        {
            // A non-empty registry value is returned as is, even if the folder does not exist.
            // Only a missing or empty value, or a registry error, falls back to the expanded
            // DefaultInstallPath.
            using var key = Registry.LocalMachine.OpenSubKey(_options.ServiceRegistryPath);
            var path = key?.GetValue(_options.InstallPathRegistryKey)?.ToString();

            if (!string.IsNullOrEmpty(path))
            {
                return path;
            }

            // Try default path as fallback
            return AppOptions.GetExpandedPath(_options.DefaultInstallPath);
        }
        catch
        {
            return AppOptions.GetExpandedPath(_options.DefaultInstallPath);
        }
    }

    /// <summary>
    /// Update service version in registry after successful patch/update
    /// </summary>
    private void UpdateServiceVersionInRegistry(Version newVersion)
    {
        try
        {
            // The key is opened for writing under LocalMachine, which needs write rights there. A
            // missing key is only logged and the version stays unchanged, while any exception is
            // rethrown so the apply or restore fails.
            using var key = Registry.LocalMachine.OpenSubKey(_options.ServiceRegistryPath, writable: true);
            if (key != null)
            {
                key.SetValue(_options.ServiceVersionRegistryKey, newVersion.ToString());
                _logger.Information("Updated registry version to {Version}", newVersion);
            }
            else
            {
                _logger.Warning("Registry key not found: {Path}", _options.ServiceRegistryPath);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to update registry version");
            throw;
        }
    }
}
