/*
 * Describes each supported tablet model as an immutable record of flash settings: storage kind,
 * the partition holding the country value, loader file name, a chipset flag and the
 * region-conversion approach. A static catalogue lists every model with a distinct Key. ToString
 * returns DisplayName, so the records can be bound directly as list items.
 */
namespace ZalnoTo.UI.Models;

/// <summary>
/// If omitted, IsSnapdragon8Gen3 defaults to false and RegionStrategy to None. StorageType and
/// CountryPartition are free strings with no validation. Record equality compares all eight values,
/// so two entries with the same Key but one differing field are unequal.
/// </summary>
public sealed record EvritraDeviceModelItem(
    string Key,
    string DisplayName,
    string Codename,
    string StorageType, // "ufs" or "emmc"
    string CountryPartition, // e.g. "oemowninfo", "devinfo", "proinfo"
    string FirehoseLoader,
    bool IsSnapdragon8Gen3 = false,
    RegionConvertStrategy RegionStrategy = RegionConvertStrategy.None
)
{
    /// <summary>
    /// Every entry uses the same FirehoseLoader, and only TB323FU sets IsSnapdragon8Gen3 and uses
    /// Efisp. VendorBootPatch applies to TB320FC, TB321FU, TB322FC, TB520FU and TB710FU.
    /// CountryCodeOnly applies to TB376FC and TB390FU. None applies to TB9707F, TB371FC, TB128FU
    /// and both generic entries. Only GENERIC_EMMC uses "emmc" storage. oemowninfo is used by
    /// TB323FU, TB320FC and GENERIC_UFS, proinfo by TB376FC and TB390FU, and devinfo by the rest.
    /// The explicit false flags just restate the default.
    /// </summary>
    public static readonly IReadOnlyList<EvritraDeviceModelItem> SupportedModels = new List<EvritraDeviceModelItem>
    {
        new(
            Key: "TB323FU",
            DisplayName: "Legion Y700 Gen 5 (TB-323FU - Snapdragon 8 Gen 3)",
            Codename: "canoe",
            StorageType: "ufs",
            CountryPartition: "oemowninfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: true,
            RegionStrategy: RegionConvertStrategy.Efisp
        ),
        new(
            Key: "TB320FC",
            DisplayName: "Legion Y700 2023 (TB-320FC - Snapdragon 8+ Gen 1)",
            Codename: "y700_2023",
            StorageType: "ufs",
            CountryPartition: "oemowninfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.VendorBootPatch
        ),
        new(
            Key: "TB321FU",
            DisplayName: "Legion Y700 2023 Global (TB-321FU - Snapdragon 8+ Gen 1)",
            Codename: "y700_2023_global",
            StorageType: "ufs",
            CountryPartition: "devinfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.VendorBootPatch
        ),
        new(
            Key: "TB322FC",
            DisplayName: "Legion Y700 2023 CN (TB-322FC - PRC Only)",
            Codename: "y700_2023_cn",
            StorageType: "ufs",
            CountryPartition: "devinfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.VendorBootPatch
        ),
        new(
            Key: "TB376FC",
            DisplayName: "Xiaoxin Pad Pro 12.7 2025 (TB-376FC)",
            Codename: "padpro_2025",
            StorageType: "ufs",
            CountryPartition: "proinfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.CountryCodeOnly
        ),
        new(
            Key: "TB390FU",
            DisplayName: "Xiaoxin Pad Pro 13 (TB-390FU)",
            Codename: "padpro_13",
            StorageType: "ufs",
            CountryPartition: "proinfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.CountryCodeOnly
        ),
        new(
            Key: "TB520FU",
            DisplayName: "Evritra Tab (TB-520FU)",
            Codename: "tb520fu",
            StorageType: "ufs",
            CountryPartition: "devinfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.VendorBootPatch
        ),
        new(
            Key: "TB710FU",
            DisplayName: "Evritra Tab (TB-710FU)",
            Codename: "tb710fu",
            StorageType: "ufs",
            CountryPartition: "devinfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.VendorBootPatch
        ),
        new(
            Key: "TB9707F",
            DisplayName: "Legion Y700 2022 (TB-9707F - Snapdragon 870)",
            Codename: "y700_2022",
            StorageType: "ufs",
            CountryPartition: "devinfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.None
        ),
        new(
            Key: "TB371FC",
            DisplayName: "Xiaoxin Pad Pro 12.7 2023 (TB-371FC - Snapdragon 870)",
            Codename: "padpro_127",
            StorageType: "ufs",
            CountryPartition: "devinfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.None
        ),
        new(
            Key: "TB128FU",
            DisplayName: "Xiaoxin Pad 2022 / P11 Gen 2 (TB-128FU - Snapdragon 680)",
            Codename: "p11_gen2",
            StorageType: "ufs",
            CountryPartition: "devinfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.None
        ),
        new(
            Key: "GENERIC_UFS",
            DisplayName: "Generic Evritra Qualcomm (UFS Storage)",
            Codename: "generic_ufs",
            StorageType: "ufs",
            CountryPartition: "oemowninfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.None
        ),
        new(
            Key: "GENERIC_EMMC",
            DisplayName: "Generic Evritra Qualcomm (eMMC Storage)",
            Codename: "generic_emmc",
            StorageType: "emmc",
            CountryPartition: "devinfo",
            FirehoseLoader: "prog_firehose_ddr.elf",
            IsSnapdragon8Gen3: false,
            RegionStrategy: RegionConvertStrategy.None
        )
    };

    /// <summary>
    /// Only DisplayName is shown, so Key and Codename never appear in bound lists.
    /// </summary>
    public override string ToString() => DisplayName;
}
