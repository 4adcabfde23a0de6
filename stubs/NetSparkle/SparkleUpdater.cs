// Stand-in for NetSparkleUpdater's SparkleUpdater: reads an appcast (an RSS feed with one item per
// version), offers the newer versions through the UI factory, downloads and verifies the chosen
// installer, runs it once the program has exited, and starts the program again.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater
{
    /// <summary>
    /// One version of the appcast: its enclosure's sparkle:version, url and sparkle:edSignature.
    /// </summary>
    public class AppCastItem
    {
        private static readonly XNamespace _sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        public string Version { get; private set; } = "";

        internal string DownloadLink { get; private set; } = "";

        internal string DownloadSignature { get; private set; } = "";

        internal static IEnumerable<AppCastItem> Parse(string xml)
        {
            return XDocument.Parse(xml).Descendants("item")
                .Select(item => item.Element("enclosure"))
                .Where(enclosure => enclosure != null)
                .Select(enclosure => new AppCastItem
                {
                    Version = (string?)enclosure!.Attribute(_sparkle + "version") ?? "",
                    DownloadLink = (string?)enclosure.Attribute("url") ?? "",
                    DownloadSignature = (string?)enclosure.Attribute(_sparkle + "edSignature") ?? "",
                });
        }
    }

    public class SparkleUpdater
    {
        private readonly ISignatureVerifier _signatureVerifier;
        private string? _skippedVersion;

        public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
        {
            AppCastUrl = appcastUrl;
            _signatureVerifier = signatureVerifier;
        }

        public string AppCastUrl { get; set; }

        public IUIFactory? UIFactory { get; set; }

        public string CustomInstallerArguments { get; set; } = "";

        public bool RelaunchAfterUpdate { get; set; }

        /// <summary>
        /// Appended to the program's command line when it is started again after an update.
        /// </summary>
        public string RelaunchAfterUpdateCommandSuffix { get; set; } = "";

        public ILogger? LogWriter { get; set; }

        private static Assembly EntryAssembly => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        private static Version CurrentVersion => EntryAssembly.GetName().Version!;

        private static string AppName => EntryAssembly.GetName().Name!;

        /// <summary>
        /// Checks once at start when either flag is set, then every checkFrequency for the life of
        /// the process. These checks show nothing but an available update.
        /// </summary>
        public async Task StartLoop(bool doInitialCheck, bool forceInitialCheck, TimeSpan checkFrequency)
        {
            if (doInitialCheck || forceInitialCheck)
            {
                await CheckQuietly();
            }
            while (true)
            {
                await Task.Delay(checkFrequency);
                await CheckQuietly();
            }
        }

        /// <summary>
        /// Shows the checking window while the appcast loads, then always shows the result. A
        /// skipped version is reported as such unless ignoreSkippedVersions is set.
        /// </summary>
        public async Task CheckForUpdatesAtUserRequest(bool ignoreSkippedVersions)
        {
            var checking = UIFactory?.ShowCheckingForUpdates();
            var updates = await GetUpdates();
            checking?.Close();
            if (updates == null)
            {
                UIFactory?.ShowCannotDownloadAppcast(AppCastUrl);
            }
            else if (updates.Count == 0)
            {
                UIFactory?.ShowVersionIsUpToDate();
            }
            else if (!ignoreSkippedVersions && updates[0].Version == _skippedVersion)
            {
                UIFactory?.ShowVersionIsSkippedByUserRequest();
            }
            else
            {
                ShowUpdateAvailable(updates);
            }
        }

        private async Task CheckQuietly()
        {
            var updates = await GetUpdates();
            if (updates != null && updates.Count > 0 && updates[0].Version != _skippedVersion)
            {
                ShowUpdateAvailable(updates);
            }
        }

        /// <summary>
        /// The items newer than the running program, newest first; null when the appcast can't be
        /// downloaded or read.
        /// </summary>
        private async Task<List<AppCastItem>?> GetUpdates()
        {
            try
            {
                using var client = new HttpClient();
                var items = AppCastItem.Parse(await client.GetStringAsync(AppCastUrl))
                    .Select(item => (Item: item, Version: System.Version.TryParse(item.Version, out var version) ? version : null))
                    .Where(pair => pair.Version != null && pair.Version > CurrentVersion)
                    .OrderByDescending(pair => pair.Version)
                    .Select(pair => pair.Item)
                    .ToList();
                Log("{0}: {1} newer than {2}", AppCastUrl, items.Count, CurrentVersion);
                return items;
            }
            catch (Exception ex)
            {
                Log("{0}: {1}", AppCastUrl, ex.Message);
                return null;
            }
        }

        private void ShowUpdateAvailable(List<AppCastItem> updates)
        {
            if (UIFactory == null)
            {
                return;
            }
            var window = UIFactory.CreateUpdateAvailableWindow(updates, _signatureVerifier, CurrentVersion.ToString(), AppName);
            window.UserResponded += async (sender, e) =>
            {
                Log("{0} {1}", updates[0].Version, window.Result);
                if (window.Result == UpdateAvailableResult.SkipUpdate)
                {
                    _skippedVersion = updates[0].Version;
                }
                else if (window.Result == UpdateAvailableResult.InstallUpdate)
                {
                    await DownloadAndInstall(updates[0]);
                }
            };
            window.Show();
        }

        /// <summary>
        /// A download whose signature does not verify is deleted and never offered for install.
        /// </summary>
        private async Task DownloadAndInstall(AppCastItem item)
        {
            var progress = UIFactory!.CreateProgressWindow($"{AppName} {item.Version}", "Install and Relaunch");
            progress.Show();
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(item.DownloadLink).LocalPath));
            var valid = false;
            try
            {
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(item.DownloadLink, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength ?? -1;
                    using var input = await response.Content.ReadAsStreamAsync();
                    using var output = File.Create(path);
                    var buffer = new byte[81920];
                    long received = 0;
                    int count;
                    while ((count = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, count);
                        received += count;
                        progress.OnDownloadProgressChanged(received, total);
                    }
                }
                valid = _signatureVerifier.VerifySignatureOfFile(item.DownloadSignature, path);
                if (!valid)
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Log("{0}: {1}", item.DownloadLink, ex.Message);
            }
            Log("{0}: {1}", path, valid ? "signature verified" : "refused");
            progress.FinishedDownloadingFile(valid);
            if (valid)
            {
                progress.InstallAndRelaunch += (sender, e) =>
                {
                    progress.Close();
                    Install(path);
                };
            }
        }

        /// <summary>
        /// The installer runs from a script that first waits for this process to exit, so that it
        /// can replace the program's files; the script then starts the program again.
        /// </summary>
        private void Install(string installerPath)
        {
            string command;
            switch (Path.GetExtension(installerPath).ToLowerInvariant())
            {
                case ".exe":
                    command = $"\"{installerPath}\" {CustomInstallerArguments}";
                    break;
                case ".msi":
                    command = $"msiexec /i \"{installerPath}\" {CustomInstallerArguments}";
                    break;
                default:
                    UIFactory?.ShowUnknownInstallerFormatMessage(Path.GetFileName(installerPath));
                    return;
            }
            var pid = Process.GetCurrentProcess().Id;
            var lines = new List<string>
            {
                "@echo off",
                ":wait",
                $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
                command,
            };
            if (RelaunchAfterUpdate)
            {
                lines.Add($"start \"\" \"{EntryAssembly.Location}\"{RelaunchAfterUpdateCommandSuffix}");
            }
            var script = Path.Combine(Path.GetTempPath(), $"update-{Guid.NewGuid():N}.cmd");
            File.WriteAllLines(script, lines);
            Log("{0}: {1}", script, command);
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { UseShellExecute = false, CreateNoWindow = true });
            Application.Current.Shutdown();
        }

        private void Log(string message, params object[] arguments)
        {
            LogWriter?.PrintMessage(message, arguments);
        }
    }
}
