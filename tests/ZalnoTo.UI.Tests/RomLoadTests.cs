/*
 * Builds ROM folders, disk images and loader files under a throwaway Tablet root, then checks what
 * the ROM package, region, firmware-guard and EDL loader services read back from them. The first
 * test loads a package with rawprogram XML and follows the fingerprint lookup as its sources are
 * removed one by one. The second test covers a folder with no rawprogram files, and an empty
 * folder. The last test checks how the loader inspector describes an ELF image and three other
 * loader files.
 */
using System.ComponentModel;
using System.Text;
using Xunit;
using ZalnoTo.UI.Services;

namespace ZalnoTo.UI.Tests;

public class RomLoadTests
{
    [Fact]
    public void Load_reads_every_rawprogram_and_the_rom_region_and_fingerprint()
    {
        using var tablet = new Tablet("adb");
        var images = Path.Combine(tablet.Root, "rom", "TB322FC_CN", "images");
        // The empty-filename persist entry should come back with FirmwareName "-" and
        // FirmwareExists false. The empty-label GPT entry should be dropped. userdata.img is
        // listed but never created, so it should not exist.
        tablet.MakeFile("rom/TB322FC_CN/images/rawprogram0.xml", Encoding.UTF8.GetBytes("""
            <data>
              <program filename="boot.img" label="boot_a" physical_partition_number="0"/>
              <program filename="" label="persist" physical_partition_number="0"/>
              <program filename="userdata.img" label="userdata" physical_partition_number="0"/>
              <program filename="gpt_main0.bin" label="" physical_partition_number="0"/>
            </data>
            """));
        tablet.MakeFile("rom/TB322FC_CN/images/rawprogram4.xml", Encoding.UTF8.GetBytes("""
            <data><program filename="vbmeta_system.img" label="vbmeta_system_a" physical_partition_number="4"/></data>
            """));
        // The super entry from this unsparse file is absent from the expected partitions, so Load
        // must not list it.
        tablet.MakeFile("rom/TB322FC_CN/images/rawprogram_unsparse0.xml", Encoding.UTF8.GetBytes("""
            <data><program filename="super.img" label="super" physical_partition_number="0"/></data>
            """));
        // boot.img is 4096 zero bytes with a vbmeta block reached through a footer. Later steps
        // delete or overwrite files to change which fingerprint source is found.
        tablet.MakeFile("rom/TB322FC_CN/images/boot.img", Tablet.WithFooter(new byte[4096],
            Tablet.Vbmeta(3, ("com.android.build.boot.fingerprint", "evritra/TB322FC_CN:15/boot"))));
        tablet.MakeFile("rom/TB322FC_CN/images/vbmeta_system.img",
            Tablet.Vbmeta(5, ("com.android.build.system.os_version", "15"), ("com.android.build.system.fingerprint", "evritra/TB322FC_CN:15/system")));
        // The FDT blob holds a product_region property with the value "PRC", which
        // DetectProductRegion must return.
        tablet.MakeFile("rom/TB322FC_CN/images/vendor_boot.img", RegionServiceTests.VendorBootV4(4096, 100, RegionServiceTests.Fdt("product_region\0PRC\0")));

        var rom = new EvritraRomPackageService().Load(Path.Combine(tablet.Root, "rom"));

        Assert.Equal(images, rom.ImagesFolder);
        // Each row is name/LUN/firmware/exists, in the order the entries appear across rawprogram0
        // and rawprogram4.
        Assert.Equal(new[] { "boot_a/0/boot.img/True", "persist/0/-/False", "userdata/0/userdata.img/False", "vbmeta_system_a/4/vbmeta_system.img/True" },
            rom.Partitions.Select(p => $"{p.PartitionName}/{p.Lun}/{p.FirmwareName}/{p.FirmwareExists}"));
        // Partitions load unselected, and setting IsSelected raises exactly one PropertyChanged,
        // named "IsSelected".
        Assert.DoesNotContain(rom.Partitions, p => p.IsSelected);
        var changed = new List<string?>();
        rom.Partitions[0].PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        rom.Partitions[0].IsSelected = true;
        Assert.Equal(new[] { "IsSelected" }, changed);

        Assert.Equal("PRC", EvritraRegionService.DetectProductRegion(Path.Combine(rom.ImagesFolder, "vendor_boot.img")));
        var avbtool = EvritraPathService.Locate().AvbToolPath;
        // With both sources present, vbmeta_system.img's fingerprint wins over the one in
        // boot.img.
        Assert.Equal("evritra/TB322FC_CN:15/system", EvritraFirmwareGuard.ExtractFingerprint(rom.ImagesFolder, avbtool));
        // Without vbmeta_system, boot.img's vbmeta is found through its AVBf footer.
        File.Delete(Path.Combine(images, "vbmeta_system.img"));
        Assert.Equal("evritra/TB322FC_CN:15/boot", EvritraFirmwareGuard.ExtractFingerprint(rom.ImagesFolder, avbtool));
        // Zeroing boot.img removes its footer, so no fingerprint source remains and the result is
        // null.
        File.WriteAllBytes(Path.Combine(images, "boot.img"), new byte[4096]);
        Assert.Null(EvritraFirmwareGuard.ExtractFingerprint(rom.ImagesFolder, avbtool));
    }

    [Fact]
    public void Load_without_rawprogram_lists_images_and_an_empty_folder_throws()
    {
        using var tablet = new Tablet("adb");
        // notes.txt should be skipped. init_boot.img is written before boot.img, but the expected
        // rows list boot first.
        tablet.MakeFile("bare/init_boot.img", new byte[16]);
        tablet.MakeFile("bare/boot.img", new byte[16]);
        tablet.MakeFile("bare/notes.txt", new byte[16]);

        var rom = new EvritraRomPackageService().Load(Path.Combine(tablet.Root, "bare"));

        // Without rawprogram files, each .img becomes a LUN 0 partition named after the file
        // without its extension.
        Assert.Equal(new[] { "boot/0/boot.img/True", "init_boot/0/init_boot.img/True" },
            rom.Partitions.Select(p => $"{p.PartitionName}/{p.Lun}/{p.FirmwareName}/{p.FirmwareExists}"));
        Directory.CreateDirectory(Path.Combine(tablet.Root, "empty"));
        Assert.ThrowsAny<Exception>(() => new EvritraRomPackageService().Load(Path.Combine(tablet.Root, "empty")));
    }

    [Fact]
    public void InspectLoader_tells_an_elf_loader_from_manifests()
    {
        using var tablet = new Tablet("adb");
        var elf = new byte[2048];
        // ELF magic followed by class byte 2, which the ELF standard defines as 64-bit.
        new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2 }.CopyTo(elf, 0);

        Assert.Contains("ELF 64-bit", EvritraEdlFlashService.InspectLoader(tablet.MakeFile("prog_firehose_ddr.elf", elf)).Description);
        Assert.Contains("Sahara multi-image manifest", EvritraEdlFlashService.InspectLoader(tablet.MakeFile("qsahara_device_programmer.xml", "<x/>"u8.ToArray())).Description);
        Assert.Contains("Encrypted Sahara manifest", EvritraEdlFlashService.InspectLoader(tablet.MakeFile("qsahara_device_programmer.x", new byte[8])).Description);
        Assert.Contains("Unknown loader format", EvritraEdlFlashService.InspectLoader(tablet.MakeFile("prog_firehose.mbn", new byte[8])).Description);
    }
}
