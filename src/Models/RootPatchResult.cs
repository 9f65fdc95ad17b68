namespace ZalnoTo.UI.Models;

/// <summary>
/// Output of the auto-patch helper. ManagerApk is null when the helper wrote no APK.
/// </summary>
public sealed record RootPatchResult(
    string PatchedImage,
    string? ManagerApk
);
