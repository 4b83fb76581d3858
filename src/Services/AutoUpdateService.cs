/*
 * Compares the app's own version with a version string fetched over HTTP. When the remote version
 * is newer, it downloads a zip archive into a folder under local application data and keeps the
 * first executable found in it as the update installer. CheckForUpdateAsync drives the flow,
 * calling IsNewerVersion and then DownloadWindowsUpdateAsync. Failures at each step are logged
 * through the injected logger and not rethrown, so startup code can await the check without
 * handling errors. Nothing here runs the installer.
 */
using System.IO.Compression;

namespace PC.doc_Connect_Maui.Services
{
    /// <summary>
    /// Checks for updates on startup and downloads the installer for the next launch.
    /// </summary>
    public class AutoUpdateService
    {
        /// <summary>
        /// Shared base for both the version text file URL and the zip archive URL.
        /// </summary>
        private const string UpdateBaseUrl = "https://portal.example/updates";

        private readonly IDebugLogger _logger;

        public AutoUpdateService(IDebugLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Checks the portal for a newer version and downloads it if found.
        /// </summary>
        public async Task CheckForUpdateAsync()
        {
            try
            {
                var currentVersion = AppInfo.VersionString;
                _logger.Log($"AutoUpdate: currentVersion={currentVersion}");

                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(30);

                string versionFile = "version-pcdoc.txt";
                string versionUrl = UpdateBaseUrl + "/" + versionFile;
                string remoteVersion;
                try
                {
                    // Trim strips surrounding whitespace such as a trailing newline, so the text
                    // that is compared and logged is the bare version string.
                    remoteVersion = (await client.GetStringAsync(versionUrl)).Trim();
                }
                catch (Exception ex)
                {
                    _logger.Log($"AutoUpdate: Could not reach {versionUrl}: {ex.Message}");
                    // An unreachable server ends the check quietly, and only the log records it.
                    return;
                }

                if (string.IsNullOrEmpty(remoteVersion))
                    return;

                // Example: remote "2.1.0" against current "2.0.9" parses to versions where 2.1.0
                // is greater, so the download starts. An equal version, or either string failing
                // to parse, skips the download.
                if (!IsNewerVersion(remoteVersion, currentVersion))
                {
                    _logger.Log($"AutoUpdate: No update (remote={remoteVersion} current={currentVersion})");
                    return;
                }

                _logger.Log($"AutoUpdate: New version available: {remoteVersion}");
                // A fresh client is needed here because DownloadWindowsUpdateAsync sets Timeout,
                // and HttpClient rejects that once a request has been sent, as the first client
                // has.
                using var downloadClient = new System.Net.Http.HttpClient();
                await DownloadWindowsUpdateAsync(downloadClient);
            }
            catch (Exception ex)
            {
                _logger.Log($"AutoUpdate.CheckForUpdateAsync Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true only when both strings parse as System.Version and remote is strictly
        /// greater. Components compare numerically from left to right, so "1.10" is newer than
        /// "1.9".
        /// </summary>
        private static bool IsNewerVersion(string remote, string current)
        {
            if (Version.TryParse(remote, out var r) && Version.TryParse(current, out var c))
                return r > c;
            return false;
        }

        /// <summary>
        /// Downloads the update and extracts the installer for the next launch.
        /// </summary>
        private async Task DownloadWindowsUpdateAsync(System.Net.Http.HttpClient client)
        {
            string downloadUrl = UpdateBaseUrl + "/PcDocConnect.zip";

            var tempDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PcDocConnect", "Update");
            // CreateDirectory does nothing if the folder already exists, so repeated runs reuse
            // the same folder.
            Directory.CreateDirectory(tempDir);

            var zipPath       = Path.Combine(tempDir, "PcDocConnect.zip");
            var installerPath = Path.Combine(tempDir, "PcDocConnect-Update.exe");

            client.Timeout = TimeSpan.FromMinutes(10);

            _logger.Log($"AutoUpdate: Downloading {downloadUrl}");
            using var response = await client.GetAsync(downloadUrl);
            // A non-success status throws here, before any file is written, and the caller's catch
            // logs it.
            response.EnsureSuccessStatusCode();

            // FileMode.Create replaces any zip left from an earlier run, and the block closes the
            // file before ZipFile.OpenRead reopens it.
            using (var fs = new FileStream(zipPath, FileMode.Create))
            {
                await response.Content.CopyToAsync(fs);
            }

            _logger.Log($"AutoUpdate: Downloaded {zipPath}");

            // Extract installer exe from zip
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Only the first entry whose name ends in .exe (any case) is extracted, always
                    // to the fixed installerPath name. If no such entry exists, nothing is
                    // extracted, yet the zip is still deleted and the ready message is logged.
                    if (entry.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        entry.ExtractToFile(installerPath, overwrite: true);
                        _logger.Log($"AutoUpdate: Extracted {entry.Name}");
                        break;
                    }
                }
            }

            File.Delete(zipPath);
            _logger.Log("AutoUpdate: Update ready for next launch");
        }
    }
}
