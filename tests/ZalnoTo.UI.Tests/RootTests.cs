/*
 * Exercises the root workflow end to end against a scripted tablet and a local HTTP server that
 * serves a releases folder. The tests cover release lookup, download with progress and
 * cancellation, patching and flashing init_boot to both slots, installing the manager APK,
 * unrooting, and starting the driver installer. Release tests point the service at the server
 * through the process-wide ZALNOTO_GITHUB_API variable, so it must be set before any fetch and
 * cleared afterwards.
 */
using System.Diagnostics;
using System.Text;
using Xunit;
using ZalnoTo.UI.Models;
using ZalnoTo.UI.Services;

namespace ZalnoTo.UI.Tests;

public class RootTests
{
    /// <summary>Starts the releases stand-in on a free loopback port and points the service at it.</summary>
    private static Process StartReleases(Tablet tablet)
    {
        // Port 0 lets the script pick a free port, which it prints as its first stdout line.
        // ReadLine blocks until that line arrives.
        var server = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "tools", "github_releases.py"))
        {
            ArgumentList = { "--port", "0", "--root", Path.Combine(tablet.Root, "releases") },
            RedirectStandardOutput = true
        })!;
        Environment.SetEnvironmentVariable("ZALNOTO_GITHUB_API", $"http://127.0.0.1:{server.StandardOutput.ReadLine()}");
        return server;
    }

    /// <summary>
    /// Every text field except the two fixed values "me.weishu.kernelsu" and "init_boot" gets the
    /// repository string.
    /// </summary>
    private static RootProviderItem Provider(string repository) => new(repository, repository, repository, "me.weishu.kernelsu", "init_boot", repository);

    [Fact]
    public async Task Fetch_then_download_gets_the_newest_apk_with_progress_and_cancel_leaves_no_file()
    {
        using var tablet = new Tablet("adb");
        // Seed 7 makes the 3 MiB payload (3145728 bytes) the same on every run, so the size and
        // content checks are repeatable.
        var apk = new byte[3 * 1024 * 1024];
        new Random(7).NextBytes(apk);
        tablet.MakeFile("releases/tiann/KernelSU/v1.0.0/KernelSU_v1.0.0.apk", new byte[10]);
        tablet.MakeFile("releases/tiann/KernelSU/v1.0.1/CHANGELOG.txt", new byte[10]);
        tablet.MakeFile("releases/tiann/KernelSU/v1.0.1/KernelSU_v1.0.1.apk", apk);
        using var server = StartReleases(tablet);
        try
        {
            var release = await EvritraRootService.FetchLatestReleaseAsync(Provider("tiann/KernelSU"), tablet.Add);
            Assert.NotNull(release);
            // v1.0.1 is expected as the newest tag, and its .apk is chosen over CHANGELOG.txt.
            Assert.Equal(("v1.0.1", "KernelSU_v1.0.1.apk", apk.LongLength), (release.TagName, release.AssetName, release.AssetSizeBytes));
            // An unknown repository yields null rather than an exception, with a log line naming
            // it and the 404.
            Assert.Null(await EvritraRootService.FetchLatestReleaseAsync(Provider("nobody/nothing"), tablet.Add));
            Assert.Contains(tablet.Log, l => l.Contains("nobody/nothing") && l.Contains("404"));

            var file = Path.Combine(tablet.Root, release.AssetName);
            var reports = new List<DownloadProgressReport>();
            Assert.True(await EvritraRootService.DownloadAssetAsync(release.AssetDownloadUrl, file, new SyncProgress(reports.Add), CancellationToken.None, tablet.Add));
            Assert.Equal(apk, File.ReadAllBytes(file));
            Assert.Equal(100, reports[^1].Percentage);

            using var cancel = new CancellationTokenSource();
            var partial = Path.Combine(tablet.Root, "partial.apk");
            // The first progress report cancels the token. Because SyncProgress reports inline,
            // the download stops before its next read, returns false and leaves no partial file.
            Assert.False(await EvritraRootService.DownloadAssetAsync(release.AssetDownloadUrl, partial, new SyncProgress(_ => cancel.Cancel()), cancel.Token, tablet.Add));
            Assert.False(File.Exists(partial));
        }
        finally
        {
            // Kill the server and clear the variable even if an assertion failed, so later tests
            // do not reach a dead port.
            server.Kill();
            Environment.SetEnvironmentVariable("ZALNOTO_GITHUB_API", null);
        }
    }

    [Fact]
    public async Task Auto_patch_then_flash_puts_the_patched_image_on_both_slots()
    {
        // The tablet starts in fastboot with both init_boot slots, and the "unlocked" file marks
        // it unlocked.
        using var tablet = new Tablet("fastboot", "init_boot_a", "init_boot_b");
        File.WriteAllText(tablet.DeviceFile("unlocked"), "");
        var stock = tablet.MakeFile("init_boot.img", Encoding.ASCII.GetBytes("stock init_boot"));

        Assert.True(EvritraRootPatchService.IsAvailable);
        var patch = await EvritraRootPatchService.PatchAsync("ksu", "init_boot", "TB322FC_CN:15", stock, null, Path.Combine(tablet.Root, "work"), null, null, true, tablet.Add);
        Assert.NotNull(patch);
        Assert.True(await EvritraRootService.FlashRootImageAsync(patch.PatchedImage, "init_boot", true, tablet.Add));

        foreach (var slot in new[] { "init_boot_a", "init_boot_b" })
        {
            // Each slot must hold the stock bytes followed by the patch marker for family ksu.
            Assert.StartsWith("stock init_boot\nROOTPATCH family=ksu", Encoding.ASCII.GetString(tablet.Read(slot)));
        }
        // The flash leaves the tablet in fastboot; the ticked manager install boots it first.
        var apk = tablet.MakeFile("KernelSU_v1.0.1.apk", new byte[64]);
        Assert.True(await EvritraRootService.InstallRootManagerApkAsync(apk, tablet.Add));
        Assert.Contains("KernelSU_v1.0.1.apk", File.ReadAllLines(tablet.DeviceFile("packages.txt")));
        // After the manager install, the tablet is back in adb mode.
        Assert.Equal("adb", tablet.Mode);
        // A missing stock image makes PatchAsync return null instead of throwing.
        Assert.Null(await EvritraRootPatchService.PatchAsync("ksu", "init_boot", "", Path.Combine(tablet.Root, "missing.img"), null, Path.Combine(tablet.Root, "work2"), null, null, true, tablet.Add));
    }

    [Fact]
    public async Task Install_then_unroot_change_the_package_list_and_restore_stock()
    {
        using var tablet = new Tablet("adb", "init_boot_a", "init_boot_b");
        File.WriteAllText(tablet.DeviceFile("unlocked"), "");
        // The package list starts with the root manager package installed, so unrooting has
        // something to remove.
        File.WriteAllText(tablet.DeviceFile("packages.txt"), "me.weishu.kernelsu\n");
        var apk = tablet.MakeFile("KernelSU_v1.0.1.apk", new byte[64]);
        var stock = tablet.MakeFile("init_boot.img", Encoding.ASCII.GetBytes("factory init_boot"));

        Assert.True(await EvritraRootService.InstallRootManagerApkAsync(apk, tablet.Add));
        Assert.Contains("KernelSU_v1.0.1.apk", File.ReadAllLines(tablet.DeviceFile("packages.txt")));

        Assert.True(await EvritraRootService.UnrootDeviceAsync(stock, "init_boot", "me.weishu.kernelsu", false, tablet.Add));
        // Unrooting removes "me.weishu.kernelsu" but keeps the APK line added by the install.
        Assert.Equal(new[] { "KernelSU_v1.0.1.apk" }, File.ReadAllLines(tablet.DeviceFile("packages.txt")));
        // Slot a is expected to hold the stock image bytes again.
        Assert.Equal("factory init_boot", Encoding.ASCII.GetString(tablet.Read("init_boot_a")));
    }

    [Fact]
    public async Task Driver_installer_runs()
    {
        using var tablet = new Tablet("adb");
        var paths = EvritraPathService.Locate();
        var record = Path.Combine(paths.ToolsDirectory, "drivers", "installed.log");
        // The record is deleted first so a file left by an earlier run cannot pass the check.
        File.Delete(record);

        LtboxLauncherService.InstallQualcommDriver(paths, tablet.Add);

        // The installer runs without blocking the caller, so the test polls up to 100 times at 50
        // ms, about 5 seconds.
        for (int i = 0; i < 100 && !File.Exists(record); i++)
        {
            await Task.Delay(50);
        }
        Assert.StartsWith("qualcomm_usb_driver ", File.ReadAllText(record));
        Assert.Contains(tablet.Log, l => l.StartsWith("[Driver] Qualcomm 9008 driver installer started"));
    }

    /// <summary>Reports synchronously, so a cancel from a report lands before the next read.</summary>
    private sealed class SyncProgress(Action<DownloadProgressReport> onReport) : IProgress<DownloadProgressReport>
    {
        /// <summary>
        /// Runs the callback on the reporting thread before Report returns, unlike
        /// Progress&lt;T&gt;, which posts to a captured context.
        /// </summary>
        public void Report(DownloadProgressReport value) => onReport(value);
    }
}
