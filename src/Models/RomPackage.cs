namespace ZalnoTo.UI.Models;

/// <summary>
/// A loaded firmware folder: the folder that holds the images (and rawprogram XML, if any), and
/// its partitions in file order.
/// </summary>
public sealed record RomPackage(
    string ImagesFolder,
    IReadOnlyList<PartitionEntry> Partitions
);
