using System.ComponentModel;
using System.IO;
using Microsoft.Win32;

namespace ZalnoTo.UI.Services;

/// <summary>
/// Finds the tablet (EDL 9008 port, fastboot or adb) and runs the fastboot and adb operations of
/// the Fastboot and Tools tabs. Tool output is logged line by line; results follow exit codes.
/// </summary>
public sealed class EvritraDeviceService
{
    public event EventHandler<string>? DeviceStatusChanged;

    // Matches the window's "Device: -" placeholder, so the first refresh always reports.
    public string CurrentStatusText { get; private set; } = "-";

    public string? DetectedComPort { get; private set; }

    /// <summary>
    /// EDL port first, because a tablet in 9008 answers neither fastboot nor adb. Runs from the
    /// window's poll timer, so a missing tool or a failing process reads as not connected and
    /// never throws.
    /// </summary>
    public async Task<string> RefreshAsync()
    {
        var port = FindQualcomm9008Port("Auto");
        string status;
        if (port != null)
        {
            status = $"EDL 9008 ({port})";
        }
        else if (await FindSerialAsync(EvritraPathService.GetFastbootPath()) is { } fastbootSerial)
        {
            status = $"Fastboot ({fastbootSerial})";
        }
        else if (await FindSerialAsync(EvritraPathService.GetAdbPath()) is { } adbSerial)
        {
            status = $"ADB ({adbSerial})";
        }
        else
        {
            status = "Not connected";
        }

        DetectedComPort = port;
        if (status != CurrentStatusText)
        {
            CurrentStatusText = status;
            DeviceStatusChanged?.Invoke(this, status);
        }
        return status;
    }

    /// <summary>
    /// The Qualcomm 9008 COM ports present now: those named under the VID_05C6&amp;PID_9008 USB
    /// key that also stand in SERIALCOMM, because the USB key keeps every port the PC has ever
    /// seen. "Auto" or empty gives the port only when there is exactly one, so a flash never
    /// guesses between two tablets; a named port is returned only when present.
    /// </summary>
    public static string? FindQualcomm9008Port(string port)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var present = new List<string>();
        try
        {
            using var serialComm = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in serialComm?.GetValueNames() ?? Array.Empty<string>())
            {
                if (serialComm!.GetValue(name) is string livePort)
                {
                    live.Add(livePort);
                }
            }

            using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_05C6&PID_9008");
            foreach (var instance in usb?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var parameters = usb!.OpenSubKey(instance + @"\Device Parameters");
                if (parameters?.GetValue("PortName") is string portName && live.Contains(portName) && !present.Contains(portName, StringComparer.OrdinalIgnoreCase))
                {
                    present.Add(portName);
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(port) || port.Equals("Auto", StringComparison.OrdinalIgnoreCase))
        {
            return present.Count == 1 ? present[0] : null;
        }
        return present.FirstOrDefault(p => p.Equals(port.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static Task<bool> FastbootUnlockBootloaderAsync(Action<string> log) =>
        RunAsync(EvritraPathService.GetFastbootPath(), "[Fastboot]", log, "flashing", "unlock");

    public static Task<bool> FastbootLockBootloaderAsync(Action<string> log) =>
        RunAsync(EvritraPathService.GetFastbootPath(), "[Fastboot]", log, "flashing", "lock");

    // fastboot prints the variables to stderr; both streams are logged.
    public static Task FastbootGetVarAllAsync(Action<string> log) =>
        RunAsync(EvritraPathService.GetFastbootPath(), "[Fastboot]", log, "getvar", "all");

    public static Task<bool> FastbootFlashPartitionAsync(string partition, string imagePath, Action<string> log)
    {
        log($"[Fastboot] Flashing {Path.GetFileName(imagePath)} to {partition}...");
        return RunAsync(EvritraPathService.GetFastbootPath(), "[Fastboot]", log, "flash", partition, imagePath);
    }

    /// <summary>
    /// Reboots into edl, bootloader, fastbootd, recovery or system. adb is used when it sees the
    /// device, since a booted tablet does not answer fastboot; otherwise fastboot, where EDL is
    /// reached with "oem edl".
    /// </summary>
    public static async Task<bool> RebootDeviceAsync(string mode, Action<string> log)
    {
        var adb = EvritraPathService.GetAdbPath();
        bool viaAdb = await FindSerialAsync(adb) != null;
        // Both tools take the same reboot words, except EDL.
        string[]? arguments = mode switch
        {
            "edl" => viaAdb ? new[] { "reboot", "edl" } : new[] { "oem", "edl" },
            "bootloader" => new[] { "reboot", "bootloader" },
            "fastbootd" => new[] { "reboot", "fastboot" },
            "recovery" => new[] { "reboot", "recovery" },
            "system" => new[] { "reboot" },
            _ => null
        };
        if (arguments != null)
        {
            return viaAdb
                ? await RunAsync(adb, "[ADB]", log, arguments)
                : await RunAsync(EvritraPathService.GetFastbootPath(), "[Fastboot]", log, arguments);
        }
        log($"[Reboot] Unknown reboot mode '{mode}'.");
        return false;
    }

    /// <summary>
    /// Runs a fastboot or adb command, logging each output line under the tag. A tool that is
    /// missing or cannot start is logged and gives false, like a failed command.
    /// </summary>
    internal static async Task<bool> RunAsync(string tool, string tag, Action<string> log, params string[] arguments)
    {
        try
        {
            int exitCode = await EvritraPathService.RunToolAsync(tool, arguments, line => log($"{tag} {line}"));
            if (exitCode != 0)
            {
                log($"{tag} {Path.GetFileName(tool)} {string.Join(' ', arguments)} failed (exit code {exitCode}).");
            }
            return exitCode == 0;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            log($"{tag} Could not run {tool}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The first serial that "devices" lists ("SERIAL\tstate" lines), or null when none is listed
    /// or the tool cannot run.
    /// </summary>
    internal static async Task<string?> FindSerialAsync(string tool)
    {
        string? serial = null;
        try
        {
            await EvritraPathService.RunToolAsync(tool, new[] { "devices" }, line =>
            {
                var fields = line.Split('\t');
                if (serial == null && fields.Length >= 2 && fields[0].Length > 0)
                {
                    serial = fields[0];
                }
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return null;
        }
        return serial;
    }
}
