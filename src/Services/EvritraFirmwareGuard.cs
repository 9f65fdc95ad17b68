using System.IO;
using System.Text.RegularExpressions;

namespace ZalnoTo.UI.Services;

/// <summary>
/// Reads what the ROM's AVB metadata says about the firmware, through avbtool.
/// </summary>
public static class EvritraFirmwareGuard
{
    /// <summary>
    /// The build fingerprint, taken from the first of vbmeta_system.img, vbmeta.img and boot.img
    /// whose AVB properties carry one. vbmeta_system comes first because the system fingerprint
    /// names the model the way the window's model lookup expects. Null when none has it.
    /// </summary>
    public static string? ExtractFingerprint(string imagesFolder, string avbToolPath)
    {
        foreach (var image in new[] { "vbmeta_system.img", "vbmeta.img", "boot.img" })
        {
            var path = Path.Combine(imagesFolder, image);
            if (!File.Exists(path))
            {
                continue;
            }
            var match = Regex.Match(ReadAvbInfo(avbToolPath, path), @"Prop: com\.android\.build\.[\w.]+\.fingerprint -> '([^']*)'");
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
        }
        return null;
    }

    /// <summary>
    /// avbtool info_image output for one image, or "" when the tool is missing or fails, so a
    /// broken image reads as "no AVB data" rather than stopping a load.
    /// </summary>
    internal static string ReadAvbInfo(string avbToolPath, string image)
    {
        var output = new System.Text.StringBuilder();
        try
        {
            // The callers are synchronous (the ROM load runs on the UI thread); the runner does not
            // come back to the caller's context, so waiting here cannot deadlock.
            int exitCode = EvritraPathService.RunToolAsync(avbToolPath, new[] { "info_image", "--image", image }, line => output.AppendLine(line))
                .GetAwaiter().GetResult();
            return exitCode == 0 ? output.ToString() : string.Empty;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return string.Empty;
        }
    }
}
