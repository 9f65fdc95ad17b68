/*
 * Immutable package description whose Firmware and Rom properties just return Version, FileName
 * and DownloadUrl. RomFileSize defaults to zero when it is not given.
 */
namespace ZalnoTo.UI.Models;

public sealed record QfilPackageInfo(
    string DownloadUrl,
    string Version,
    string FileName,
    string Platform,
    string ExtractionPassword,
    DateTime? UpdatedAtUtc,
    long RomFileSize = 0
)
{
    public string FirmwareVersion => Version;
    public string RomFileName => FileName;
    public string RomDownloadUrl => DownloadUrl;
}
