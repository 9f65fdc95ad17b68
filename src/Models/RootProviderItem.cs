namespace ZalnoTo.UI.Models;

/// <summary>
/// One root provider. Repository is the GitHub "owner/name" whose latest release carries the
/// manager APK.
/// </summary>
public sealed record RootProviderItem(
    string Id,
    string DisplayName,
    string Repository,
    string PackageName,
    string TargetPartition,
    string Description
);
