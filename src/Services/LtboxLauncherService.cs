using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace ZalnoTo.UI.Services;

/// <summary>
/// Starts the vendors' USB driver installers from tools/drivers. They are interactive
/// installers, so they are started through the shell and not waited for.
/// </summary>
public static class LtboxLauncherService
{
    public static void InstallQualcommDriver(EvritraPathService paths, Action<string> log) =>
        StartInstaller(paths.QualcommDriverInstallerPath, "Qualcomm 9008", log);

    public static void InstallEvritraDriver(EvritraPathService paths, Action<string> log) =>
        StartInstaller(paths.EvritraDriverInstallerPath, "Evritra USB", log);

    private static void StartInstaller(string installer, string driver, Action<string> log)
    {
        if (!File.Exists(installer))
        {
            log($"[Driver] {driver} driver installer not found: {installer}");
            return;
        }
        try
        {
            // Shell execute lets Windows raise the installer's elevation prompt.
            using var process = Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            log($"[Driver] {driver} driver installer started. Follow its window to finish.");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            log($"[Driver] {driver} driver installer could not start: {ex.Message}");
        }
    }
}
