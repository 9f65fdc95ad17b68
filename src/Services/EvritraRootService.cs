using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using ZalnoTo.UI.Models;

namespace ZalnoTo.UI.Services;

/// <summary>
/// Root tab: the providers' latest manager release from GitHub, its download, and the fastboot
/// and adb steps of rooting and unrooting.
/// </summary>
public static class EvritraRootService
{
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Latest release of the provider's repository and its first .apk asset. The API base comes
    /// from ZALNOTO_GITHUB_API when set. This runs at window load and on every provider change,
    /// so any failure is logged and gives null instead of throwing.
    /// </summary>
    public static async Task<RootReleaseInfo?> FetchLatestReleaseAsync(RootProviderItem provider, Action<string> log)
    {
        var apiBase = Environment.GetEnvironmentVariable("ZALNOTO_GITHUB_API") is { Length: > 0 } configured ? configured : "https://api.github.com";
        try
        {
            using var response = await Http.GetAsync($"{apiBase.TrimEnd('/')}/repos/{provider.Repository}/releases/latest");
            if (!response.IsSuccessStatusCode)
            {
                log($"[Root] {provider.Repository}: latest release unavailable (HTTP {(int)response.StatusCode}).");
                return null;
            }
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var release = json.RootElement;
            foreach (var asset in release.GetProperty("assets").EnumerateArray())
            {
                var name = asset.GetProperty("name").GetString() ?? "";
                if (name.EndsWith(".apk", StringComparison.OrdinalIgnoreCase))
                {
                    var tag = release.GetProperty("tag_name").GetString() ?? "";
                    return new RootReleaseInfo(tag, release.TryGetProperty("name", out var title) ? title.GetString() ?? tag : tag,
                        name, asset.GetProperty("size").GetInt64(), asset.GetProperty("browser_download_url").GetString() ?? "");
                }
            }
            log($"[Root] {provider.Repository}: the latest release has no .apk asset.");
            return null;
        }
        catch (Exception ex)
        {
            log($"[Root] {provider.Repository}: could not read the latest release: {ex.Message}");
            return null;
        }
    }

    public static string GetRootCacheDirectory()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MagicOPlusSuite", "root_cache");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Streams the asset to the file, reporting percent and average speed. On cancel or any
    /// error the partial file is deleted, so the cache never holds a truncated APK.
    /// </summary>
    public static async Task<bool> DownloadAssetAsync(string url, string file, IProgress<DownloadProgressReport> progress, CancellationToken cancellationToken, Action<string> log)
    {
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? -1;
            var clock = Stopwatch.StartNew();
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(file))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    double seconds = Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                    progress.Report(new DownloadProgressReport(total > 0 ? 100.0 * received / total : 0, received / seconds / (1024 * 1024)));
                }
            }
            log($"[Root Download] {Path.GetFileName(file)} downloaded.");
            return true;
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or IOException)
        {
            File.Delete(file);
            log(ex is OperationCanceledException
                ? "[Root Download] Download cancelled; partial file removed."
                : $"[Root Download] Download failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Flashes the image with fastboot, to PART (the current slot) or to both PART_a and PART_b,
    /// so a slot switch after an OTA still boots the same image.
    /// </summary>
    public static async Task<bool> FlashRootImageAsync(string imagePath, string partition, bool dualSlot, Action<string> log)
    {
        if (!dualSlot)
        {
            return await EvritraDeviceService.FastbootFlashPartitionAsync(partition, imagePath, log);
        }
        return await EvritraDeviceService.FastbootFlashPartitionAsync(partition + "_a", imagePath, log)
            && await EvritraDeviceService.FastbootFlashPartitionAsync(partition + "_b", imagePath, log);
    }

    /// <summary>
    /// Installs the manager app with adb. A root flash leaves the tablet in the bootloader, which
    /// adb never sees, so a tablet that only fastboot sees is first booted to the system.
    /// </summary>
    public static async Task<bool> InstallRootManagerApkAsync(string apkPath, Action<string> log)
    {
        var adb = EvritraPathService.GetAdbPath();
        if (await EvritraDeviceService.FindSerialAsync(adb) == null
            && await EvritraDeviceService.FindSerialAsync(EvritraPathService.GetFastbootPath()) != null)
        {
            log("[Reboot] Rebooting to System...");
            await EvritraDeviceService.RebootDeviceAsync("system", log);
            // Booting takes a while; the install only works once adb sees the tablet again.
            await EvritraDeviceService.RunAsync(adb, "[ADB]", log, "wait-for-device");
        }
        return await EvritraDeviceService.RunAsync(adb, "[ADB]", log, "install", "-r", apkPath);
    }

    /// <summary>
    /// Removes the manager app when a package is given, then restores the stock image. A failed
    /// uninstall does not stop the restore: the stock image is what removes root.
    /// </summary>
    public static async Task<bool> UnrootDeviceAsync(string stockImagePath, string partition, string? packageName, bool dualSlot, Action<string> log)
    {
        if (!string.IsNullOrWhiteSpace(packageName))
        {
            log($"[Root] Uninstalling {packageName}...");
            await EvritraDeviceService.RunAsync(EvritraPathService.GetAdbPath(), "[ADB]", log, "uninstall", packageName);
            // The uninstall needs the booted tablet and the flash needs the bootloader, which a
            // booted tablet never answers. One that adb does not see is already there.
            if (await EvritraDeviceService.FindSerialAsync(EvritraPathService.GetAdbPath()) != null)
            {
                log("[Reboot] Rebooting to Bootloader / Fastboot...");
                await EvritraDeviceService.RebootDeviceAsync("bootloader", log);
            }
        }
        return await FlashRootImageAsync(stockImagePath, partition, dualSlot, log);
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient();
        // GitHub's API refuses requests without a User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ZalnoTo");
        return client;
    }
}
