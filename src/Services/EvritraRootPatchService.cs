using System.IO;
using ZalnoTo.UI.Models;

namespace ZalnoTo.UI.Services;

/// <summary>
/// Runs the auto-patch helper "rootpatch" from tools/ on a stock boot or init_boot image.
/// </summary>
public static class EvritraRootPatchService
{
    public static bool IsAvailable => File.Exists(EvritraPathService.ToolPath("rootpatch"));

    /// <summary>
    /// Patches the image into workDir. The *.img the helper wrote there is the patched image and a
    /// *.apk, when it wrote one, is the manager for that family. Null when the helper fails or
    /// writes no image.
    /// </summary>
    public static async Task<RootPatchResult?> PatchAsync(string family, string partition, string sdk, string imagePath, string? vbmetaPath, string workDir, string? kmi, string? superKey, bool keepVerity, Action<string> log)
    {
        Directory.CreateDirectory(workDir);
        var arguments = new List<string> { "--family", family, "--partition", partition, "--image", imagePath, "--out", workDir };
        if (!string.IsNullOrWhiteSpace(sdk))
        {
            arguments.AddRange(new[] { "--sdk", sdk });
        }
        if (vbmetaPath != null)
        {
            arguments.AddRange(new[] { "--vbmeta", vbmetaPath });
        }
        if (kmi != null)
        {
            arguments.AddRange(new[] { "--kmi", kmi });
        }
        if (superKey != null)
        {
            arguments.AddRange(new[] { "--superkey", superKey });
        }
        if (keepVerity)
        {
            arguments.Add("--keep-verity");
        }

        log($"[RootPatch] Patching {Path.GetFileName(imagePath)} for {family} ({partition}) in {workDir}...");
        if (!await EvritraDeviceService.RunAsync(EvritraPathService.ToolPath("rootpatch"), "[RootPatch]", log, arguments.ToArray()))
        {
            return null;
        }
        var patched = Directory.GetFiles(workDir, "*.img").FirstOrDefault();
        if (patched is null)
        {
            log("[RootPatch] The helper finished but wrote no image.");
            return null;
        }
        log($"[RootPatch] Patched image: {patched}");
        return new RootPatchResult(patched, Directory.GetFiles(workDir, "*.apk").FirstOrDefault());
    }
}
