namespace ZalnoTo.UI.Models;

/// <summary>
/// The latest release of a root provider and its manager APK asset.
/// </summary>
public sealed record RootReleaseInfo(
    string TagName,
    string Name,
    string AssetName,
    long AssetSizeBytes,
    string AssetDownloadUrl
);
