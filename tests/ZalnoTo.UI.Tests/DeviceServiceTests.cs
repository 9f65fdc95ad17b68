using System.Text;
using Xunit;
using ZalnoTo.UI.Services;

namespace ZalnoTo.UI.Tests;

public class DeviceServiceTests
{
    [Fact]
    public async Task Refresh_reports_fastboot_adb_then_nothing_and_raises_only_on_change()
    {
        using var tablet = new Tablet("fastboot");
        var service = new EvritraDeviceService();
        var raised = new List<string>();
        service.DeviceStatusChanged += (_, status) => raised.Add(status);

        Assert.Equal("Fastboot (device)", await service.RefreshAsync());
        await service.RefreshAsync();
        tablet.Mode = "adb";
        Assert.Equal("ADB (device)", await service.RefreshAsync());
        tablet.Mode = "edl"; // no 9008 port off Windows, and neither tool sees it
        Assert.Equal("Not connected", await service.RefreshAsync());

        Assert.Equal(new[] { "Fastboot (device)", "ADB (device)", "Not connected" }, raised);
        Assert.Equal("Not connected", service.CurrentStatusText);
        Assert.Null(service.DetectedComPort);
    }

    [Fact]
    public async Task Refresh_and_fastboot_calls_survive_missing_tools()
    {
        using var tablet = new Tablet("fastboot", "boot_a");
        var tools = Path.Combine(AppContext.BaseDirectory, "tools");
        Directory.Move(tools, tools + ".off");
        try
        {
            Assert.Equal("Not connected", await new EvritraDeviceService().RefreshAsync());
            Assert.False(await EvritraDeviceService.FastbootUnlockBootloaderAsync(tablet.Add));
            Assert.Contains(tablet.Log, l => l.StartsWith("[Fastboot] Could not run"));
        }
        finally
        {
            Directory.Move(tools + ".off", tools);
        }
    }

    [Fact]
    public async Task Unlock_then_flash_writes_the_current_slot_and_a_locked_bootloader_refuses()
    {
        using var tablet = new Tablet("fastboot", "boot_a", "boot_b");
        File.WriteAllText(tablet.DeviceFile("current-slot"), "b");
        var image = tablet.MakeFile("boot.img", Encoding.ASCII.GetBytes("new boot"));

        Assert.False(await EvritraDeviceService.FastbootFlashPartitionAsync("boot", image, tablet.Add));
        Assert.Equal("stock boot_b", Encoding.ASCII.GetString(tablet.Read("boot_b")));

        Assert.True(await EvritraDeviceService.FastbootUnlockBootloaderAsync(tablet.Add));
        Assert.True(await EvritraDeviceService.FastbootFlashPartitionAsync("boot", image, tablet.Add));
        Assert.Equal("new boot", Encoding.ASCII.GetString(tablet.Read("boot_b")));
        Assert.Equal("stock boot_a", Encoding.ASCII.GetString(tablet.Read("boot_a")));

        Assert.True(await EvritraDeviceService.FastbootLockBootloaderAsync(tablet.Add));
        Assert.False(File.Exists(tablet.DeviceFile("unlocked")));
    }

    [Fact]
    public async Task GetVarAll_logs_the_device_variables()
    {
        using var tablet = new Tablet("fastboot", "boot_a");
        File.WriteAllText(tablet.DeviceFile("unlocked"), "");

        await EvritraDeviceService.FastbootGetVarAllAsync(tablet.Add);

        Assert.Contains("[Fastboot] (bootloader) unlocked:yes", tablet.Log);
        Assert.Contains("[Fastboot] (bootloader) current-slot:a", tablet.Log);
    }

    [Theory]
    [InlineData("adb", "bootloader", "fastboot")]
    [InlineData("adb", "fastbootd", "fastbootd")]
    [InlineData("adb", "edl", "edl")]
    [InlineData("recovery", "system", "adb")]
    [InlineData("fastboot", "edl", "edl")] // "oem edl"
    [InlineData("fastbootd", "recovery", "recovery")]
    public async Task Reboot_lands_the_device_in_the_chosen_mode(string from, string mode, string expected)
    {
        using var tablet = new Tablet(from);

        Assert.True(await EvritraDeviceService.RebootDeviceAsync(mode, tablet.Add));
        Assert.Equal(expected, tablet.Mode);
        Assert.False(await EvritraDeviceService.RebootDeviceAsync("download", tablet.Add));
    }
}
