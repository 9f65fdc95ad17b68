using System.Text;
using Xunit;
using ZalnoTo.UI.Models;
using ZalnoTo.UI.Services;

namespace ZalnoTo.UI.Tests;

public class EdlFlashTests
{
    private static readonly EvritraDeviceModelItem Tb321 = EvritraDeviceModelItem.SupportedModels.Single(m => m.Key == "TB321FU"); // devinfo, vendor_boot patch

    /// <summary>
    /// A tablet in EDL whose boot_a and vbmeta_system_a carry rollback index 2, and a ROM of
    /// boot_a, vbmeta_system_a, system_a, persist and userdata images with the given index.
    /// </summary>
    private static (Tablet Tablet, RomPackage Rom) Setup(ulong romRollbackIndex = 2, string devinfo = "\0CNXX\0")
    {
        var tablet = new Tablet("edl", "system_a", "persist", "userdata");
        tablet.Write("boot_a", Tablet.WithFooter(new byte[4096], Tablet.Vbmeta(2)));
        tablet.Write("vbmeta_system_a", Tablet.Vbmeta(2));
        tablet.Write("devinfo", Encoding.ASCII.GetBytes(devinfo));
        File.WriteAllText(tablet.DeviceFile("current-slot"), "b");

        tablet.MakeFile("rom/prog_firehose_ddr.elf", new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2 });
        tablet.MakeFile("rom/boot.img", Tablet.WithFooter(Encoding.ASCII.GetBytes("rom boot"), Tablet.Vbmeta(romRollbackIndex)));
        tablet.MakeFile("rom/vbmeta_system.img", Tablet.Vbmeta(romRollbackIndex));
        foreach (var image in new[] { "system", "persist", "userdata" })
        {
            tablet.MakeFile($"rom/{image}.img", Encoding.ASCII.GetBytes("rom " + image));
        }
        tablet.MakeFile("rom/rawprogram0.xml", Encoding.UTF8.GetBytes("""
            <data>
              <program filename="boot.img" label="boot_a" physical_partition_number="4"/>
              <program filename="vbmeta_system.img" label="vbmeta_system_a" physical_partition_number="4"/>
              <program filename="system.img" label="system_a" physical_partition_number="0"/>
              <program filename="persist.img" label="persist" physical_partition_number="0"/>
              <program filename="userdata.img" label="userdata" physical_partition_number="0"/>
            </data>
            """));
        return (tablet, new EvritraRomPackageService().Load(Path.Combine(tablet.Root, "rom")));
    }

    private static Task<bool> Flash(EvritraEdlFlashService service, Tablet tablet, RomPackage rom, IEnumerable<PartitionEntry> selected,
        EvritraDeviceModelItem? model = null, bool protectPersist = true, bool wipe = false, string? country = null, bool regionEdit = true, bool bypass = false) =>
        service.FlashPackageAsync("COM7", rom, selected.ToList(), model ?? Tb321, "", false, protectPersist, wipe, true, true,
            EvritraPathService.Locate(), tablet.Add, country, "ROW", "PRC", true, regionEdit, bypass);

    [Fact]
    public async Task Flash_writes_the_selection_keeps_persist_and_data_patches_the_region_and_reboots()
    {
        var (tablet, rom) = Setup();
        using var _ = tablet;
        var service = new EvritraEdlFlashService();
        var progress = new List<EdlFlashProgress>();
        service.ProgressUpdated += (_, p) => progress.Add(p);

        Assert.True(await Flash(service, tablet, rom, rom.Partitions, country: "DE"));

        Assert.Equal(File.ReadAllBytes(Path.Combine(rom.ImagesFolder, "boot.img")), tablet.Read("boot_a"));
        Assert.Equal("rom system", Encoding.ASCII.GetString(tablet.Read("system_a")));
        Assert.Equal("stock persist", Encoding.ASCII.GetString(tablet.Read("persist")));
        Assert.Equal("stock userdata", Encoding.ASCII.GetString(tablet.Read("userdata")));
        Assert.Equal("\0DEXE\0", Encoding.ASCII.GetString(tablet.Read("devinfo")));
        Assert.Equal("a", File.ReadAllText(tablet.DeviceFile("current-slot")).Trim());
        Assert.Equal("adb", tablet.Mode);

        Assert.Contains("EDL_FLASH|0|system_a|system.img|OK", tablet.Log);
        Assert.Contains(tablet.Log, l => l.StartsWith("EDL_BACKUP|0|devinfo|") && l.EndsWith("|OK"));
        var stages = progress.Select(p => p.TotalStatus.Split(' ')[0]).Distinct();
        Assert.Equal(new[] { "Sahara:", "Writing", "Reboot", "Complete" }, stages);
        Assert.Contains(progress, p => p.TotalStatus == "Writing system_a (3/3)" && p.PartPercent == 100 && p.SpeedText.EndsWith("MB/s"));
        Assert.Equal(progress.Select(p => p.TotalPercent).Order(), progress.Select(p => p.TotalPercent));
    }

    [Fact]
    public async Task Wipe_erases_userdata_and_unprotected_persist_is_written_while_keep_leaves_the_region()
    {
        var (tablet, rom) = Setup();
        using var _ = tablet;
        var selected = rom.Partitions.Where(p => p.PartitionName is "persist" or "system_a");

        Assert.True(await Flash(new EvritraEdlFlashService(), tablet, rom, selected, protectPersist: false, wipe: true));

        Assert.Equal("rom persist", Encoding.ASCII.GetString(tablet.Read("persist")));
        Assert.All(tablet.Read("userdata"), b => Assert.Equal(0, b));
        Assert.Equal("\0CNXX\0", Encoding.ASCII.GetString(tablet.Read("devinfo")));
        Assert.Contains(tablet.Log, l => l.Contains("KEEP"));
    }

    [Fact]
    public async Task A_lower_rom_rollback_index_stops_before_any_write_unless_bypassed()
    {
        var (tablet, rom) = Setup(romRollbackIndex: 1);
        using var _ = tablet;

        Assert.False(await Flash(new EvritraEdlFlashService(), tablet, rom, rom.Partitions, country: "US"));
        Assert.Equal("stock system_a", Encoding.ASCII.GetString(tablet.Read("system_a")));
        Assert.Equal("\0CNXX\0", Encoding.ASCII.GetString(tablet.Read("devinfo")));
        Assert.DoesNotContain(tablet.Log, l => l.StartsWith("EDL_FLASH"));

        Assert.True(await Flash(new EvritraEdlFlashService(), tablet, rom, rom.Partitions, country: "US", bypass: true));
        Assert.Equal("rom system", Encoding.ASCII.GetString(tablet.Read("system_a")));
        Assert.Equal("\0USXX\0", Encoding.ASCII.GetString(tablet.Read("devinfo")));
    }

    [Fact]
    public async Task Missing_loader_unknown_label_and_missing_country_code_fail_the_run()
    {
        var (tablet, rom) = Setup(devinfo: "no code here");
        using var _ = tablet;
        var system = rom.Partitions.Where(p => p.PartitionName == "system_a").ToList();
        var service = new EvritraEdlFlashService();

        File.Delete(Path.Combine(rom.ImagesFolder, "prog_firehose_ddr.elf"));
        Assert.False(await Flash(service, tablet, rom, system));
        Assert.Equal("stock system_a", Encoding.ASCII.GetString(tablet.Read("system_a")));

        tablet.MakeFile("rom/prog_firehose_ddr.elf", new byte[4]);
        var modem = new PartitionEntry(0, "modem_a", "system.img", Path.Combine(rom.ImagesFolder, "system.img"), true);
        Assert.False(await Flash(service, tablet, rom, new[] { modem }));
        Assert.Contains("EDL_FLASH|0|modem_a|system.img|FAIL", tablet.Log);

        Assert.False(await Flash(service, tablet, rom, system, country: "US"));
        Assert.Equal("edl", tablet.Mode); // no reset after a failed region edit

        // A model without region edit writes and leaves the country partition alone.
        var noRegion = EvritraDeviceModelItem.SupportedModels.Single(m => m.Key == "TB9707F");
        Assert.True(await Flash(service, tablet, rom, system, model: noRegion, country: "US"));
        Assert.Equal("no code here", Encoding.ASCII.GetString(tablet.Read("devinfo")));
    }

    [Fact]
    public async Task Stop_ends_the_running_write_and_the_run()
    {
        var (tablet, rom) = Setup();
        using var _ = tablet;
        var service = new EvritraEdlFlashService();
        service.ProgressUpdated += (_, p) =>
        {
            if (p.PartName == "boot_a" && p.PartPercent > 0)
            {
                service.RequestStop();
            }
        };

        Assert.False(await Flash(service, tablet, rom, rom.Partitions, bypass: true));

        Assert.Equal("stock system_a", Encoding.ASCII.GetString(tablet.Read("system_a")));
        Assert.Equal("edl", tablet.Mode);
        Assert.Contains("[EDL] Flash stopped by user.", tablet.Log);
    }
}
