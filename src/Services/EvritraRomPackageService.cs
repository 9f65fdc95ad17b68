using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZalnoTo.UI.Models;

namespace ZalnoTo.UI.Services;

/// <summary>
/// Reads a firmware folder into a RomPackage: the rawprogramN.xml entries of a QFIL package, or,
/// without them, the bare *.img files.
/// </summary>
public sealed class EvritraRomPackageService
{
    /// <summary>
    /// The images folder is the given folder, or the first folder below it that holds
    /// rawprogram XML, because unpacked ROMs usually nest it one or two levels down. Nothing is
    /// pre-selected: the user ticks what to write. Throws when the folder holds neither rawprogram
    /// XML nor images.
    /// </summary>
    public RomPackage Load(string folder)
    {
        string imagesFolder = folder;
        var rawprograms = RawprogramFiles(folder);
        if (rawprograms.Count == 0
            && Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories)
                .Order(StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(d => RawprogramFiles(d).Count > 0) is { } nested)
        {
            imagesFolder = nested;
            rawprograms = RawprogramFiles(nested);
        }

        var partitions = new List<PartitionEntry>();
        foreach (var xml in rawprograms)
        {
            foreach (var program in XDocument.Load(xml).Descendants("program"))
            {
                var label = (string?)program.Attribute("label");
                if (string.IsNullOrWhiteSpace(label))
                {
                    continue;
                }
                int.TryParse((string?)program.Attribute("physical_partition_number"), out int lun);
                var fileName = (string?)program.Attribute("filename");
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    partitions.Add(new PartitionEntry(lun, label, "-", string.Empty, false));
                    continue;
                }
                var path = Path.Combine(imagesFolder, fileName);
                partitions.Add(new PartitionEntry(lun, label, fileName, path, File.Exists(path)));
            }
        }

        if (rawprograms.Count == 0)
        {
            foreach (var image in Directory.GetFiles(imagesFolder, "*.img").Order(StringComparer.OrdinalIgnoreCase))
            {
                partitions.Add(new PartitionEntry(0, Path.GetFileNameWithoutExtension(image), Path.GetFileName(image), image, true));
            }
            if (partitions.Count == 0)
            {
                throw new InvalidDataException($"No rawprogram XML or .img files found in {imagesFolder}.");
            }
        }

        return new RomPackage(imagesFolder, partitions);
    }

    /// <summary>
    /// rawprogram0.xml, rawprogram1.xml, ... in LUN order. Variants such as
    /// rawprogram_unsparse0.xml repeat the same partitions and are left out.
    /// </summary>
    private static List<string> RawprogramFiles(string folder) =>
        Directory.EnumerateFiles(folder, "rawprogram*.xml")
            .Select(f => (Path: f, Match: Regex.Match(Path.GetFileName(f), @"^rawprogram(\d+)\.xml$", RegexOptions.IgnoreCase)))
            .Where(f => f.Match.Success)
            .OrderBy(f => int.Parse(f.Match.Groups[1].Value))
            .Select(f => f.Path)
            .ToList();
}
