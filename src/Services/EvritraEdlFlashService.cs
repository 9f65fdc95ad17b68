using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ZalnoTo.UI.Models;

namespace ZalnoTo.UI.Services;

/// <summary>
/// Flashes a ROM package over EDL 9008 with the Qualcomm client "edl" from tools/, and carries
/// out the region edit and rollback check around the writes.
/// </summary>
public sealed class EvritraEdlFlashService
{
    private static readonly Regex ProgressPattern = new(@"Progress:.*?(\d+(?:\.\d+)?)%.*?(\d+(?:\.\d+)?\s*[KMG]?B/s)", RegexOptions.Compiled);
    private static readonly Regex RollbackPattern = new(@"Rollback Index:\s+(\d+)", RegexOptions.Compiled);

    private CancellationTokenSource? _stop;

    public event EventHandler<(double percentage, string status)>? ProgressChanged;

    public event EventHandler<EdlFlashProgress>? ProgressUpdated;

    /// <summary>
    /// Tells the user what a loader file is before it is sent: an ELF firehose programmer, a
    /// Sahara manifest (.xml) or an encrypted one (.x).
    /// </summary>
    public static EdlLoaderInfo InspectLoader(string path)
    {
        var name = Path.GetFileName(path);
        var header = new byte[5];
        long size;
        using (var stream = File.OpenRead(path))
        {
            size = stream.Length;
            stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        }

        if (header[0] == 0x7F && header[1] == (byte)'E' && header[2] == (byte)'L' && header[3] == (byte)'F')
        {
            // EI_CLASS: 1 is ELF32, 2 is ELF64.
            var bits = header[4] switch { 1 => "32-bit", 2 => "64-bit", _ => "unknown class" };
            return new EdlLoaderInfo($"Firehose loader {name}: ELF {bits}, {size / 1024.0:0.0} KB.");
        }
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".xml" => new EdlLoaderInfo($"Sahara multi-image manifest {name} (XML, {size} bytes)."),
            ".x" => new EdlLoaderInfo($"Encrypted Sahara manifest {name} (.x, {size} bytes)."),
            _ => new EdlLoaderInfo($"Unknown loader format: {name} ({size} bytes).")
        };
    }

    /// <summary>
    /// Cancels the running flash and ends the edl process; the run then returns false.
    /// </summary>
    public void RequestStop() => _stop?.Cancel();

    public async Task<bool> FlashPackageAsync(
        string port,
        RomPackage rom,
        IReadOnlyList<PartitionEntry> selected,
        EvritraDeviceModelItem model,
        string loaderPath,
        bool isPartialFlash,
        bool protectPersist,
        bool wipeUserData,
        bool setActiveSlotA,
        bool autoReboot,
        EvritraPathService paths,
        Action<string> log,
        string? countryCode,
        string? romRegion,
        string deviceRegion,
        bool isCrossRegion,
        bool regionEdit,
        bool rollbackBypass)
    {
        using var stop = new CancellationTokenSource();
        _stop = stop;
        var token = stop.Token;
        try
        {
            var loader = File.Exists(loaderPath)
                ? loaderPath
                : Directory.EnumerateFiles(rom.ImagesFolder, model.FirehoseLoader, SearchOption.AllDirectories).FirstOrDefault();
            if (loader is null)
            {
                log($"[EDL] Loader {model.FirehoseLoader} not found; nothing was sent to the device.");
                return false;
            }

            var workDir = Path.Combine(Path.GetTempPath(), $"ZalnoTo_EDL_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}");
            Directory.CreateDirectory(workDir);
            log($"[EDL] Work folder (device reads, backups, patched copies): {workDir}");

            var common = new[] { $"--loader={loader}", $"--memory={model.StorageType}", $"--portname={port}", "--serial" };
            async Task<bool> Edl(Action<string>? onLine, params string[] arguments) =>
                await EvritraPathService.RunToolAsync(paths.EdlToolPath, arguments.Concat(common), onLine ?? (line => log($"[EDL] {line}")), token) == 0;

            Report("Sahara", 0, $"Sahara: sending loader {Path.GetFileName(loader)}", 0, "-");
            if (!await Edl(null, "printgpt"))
            {
                log("[EDL] Could not connect to the device through Sahara/Firehose.");
                return false;
            }

            var toWrite = new List<PartitionEntry>();
            foreach (var entry in selected)
            {
                var label = entry.PartitionName.ToLowerInvariant();
                if (protectPersist && label is "persist" or "persistbak")
                {
                    log($"[EDL] Protect persist: skipping {entry.PartitionName}.");
                }
                else if (!wipeUserData && label == "userdata")
                {
                    log("[EDL] Keeping user data: skipping userdata.");
                }
                else
                {
                    toWrite.Add(entry);
                }
            }
            log(isPartialFlash
                ? $"[EDL] Partial flash: {toWrite.Count} of the package's images will be written."
                : $"[EDL] Full flash: all {toWrite.Count} images will be written.");

            // Anti-rollback: a device whose boot or vbmeta_system carries a higher rollback index
            // than the ROM refuses to boot the older images, so the run stops before any write.
            if (rollbackBypass)
            {
                log("[ARB] Rollback bypass on: rollback index check skipped.");
            }
            else
            {
                foreach (var entry in toWrite.Where(e => e.PartitionName.StartsWith("boot", StringComparison.OrdinalIgnoreCase)
                                                      || e.PartitionName.StartsWith("vbmeta_system", StringComparison.OrdinalIgnoreCase)))
                {
                    var deviceCopy = Path.Combine(workDir, entry.PartitionName + ".device.img");
                    if (!await Backup(entry.Lun, entry.PartitionName, deviceCopy))
                    {
                        return false;
                    }
                    var deviceIndex = ReadRollbackIndex(paths.AvbToolPath, deviceCopy);
                    var romIndex = ReadRollbackIndex(paths.AvbToolPath, entry.FirmwarePath);
                    if (deviceIndex is null || romIndex is null)
                    {
                        log($"[ARB] {entry.PartitionName}: rollback index unreadable (device {deviceIndex?.ToString() ?? "?"}, ROM {romIndex?.ToString() ?? "?"}); not compared.");
                        continue;
                    }
                    log($"[ARB] {entry.PartitionName}: device rollback index {deviceIndex}, ROM {romIndex}.");
                    if (romIndex < deviceIndex)
                    {
                        log($"[ARB] {entry.PartitionName}: ROM rollback index is lower than the device's. Stopped before any write; flashing it would leave the device unbootable.");
                        return false;
                    }
                }
            }

            bool userDataWritten = false;
            for (int i = 0; i < toWrite.Count; i++)
            {
                var entry = toWrite[i];
                if (!await Write(entry.Lun, entry.PartitionName, entry.FirmwarePath, $"Writing {entry.PartitionName} ({i + 1}/{toWrite.Count})", 100.0 * i / toWrite.Count, 100.0 / toWrite.Count))
                {
                    return false;
                }
                userDataWritten |= entry.PartitionName.Equals("userdata", StringComparison.OrdinalIgnoreCase);
            }

            if (wipeUserData && !userDataWritten)
            {
                var userdataLun = rom.Partitions.FirstOrDefault(p => p.PartitionName.Equals("userdata", StringComparison.OrdinalIgnoreCase))?.Lun ?? 0;
                log("[EDL] Wiping user data (erase userdata)...");
                if (!await Edl(null, "e", "userdata", $"--lun={userdataLun}"))
                {
                    return false;
                }
            }

            log($"[Region] Flash target: {(isCrossRegion ? "another region" : "same region")}; ROM region {romRegion ?? "unknown"}, device region {deviceRegion}.");
            if (isCrossRegion && countryCode is null)
            {
                log("[Region] ⚠️ Cross-region flash with country code KEEP: the device may bootloop until its code matches the ROM.");
            }
            if (regionEdit && !await EditRegionAsync())
            {
                return false;
            }

            if (setActiveSlotA && !await Edl(null, "setactiveslot", "a"))
            {
                return false;
            }
            if (autoReboot)
            {
                Report("Reboot", 100, "Reboot", 100, "-");
                if (!await Edl(null, "reset"))
                {
                    return false;
                }
            }
            Report("Complete", 100, "Complete", 100, "-");
            log("[EDL] Flash complete.");
            return true;

            // One "edl w", its progress lines turned into ProgressUpdated: this write covers
            // share percent of the run, starting at startPercent.
            async Task<bool> Write(int lun, string label, string file, string status, double startPercent, double share)
            {
                Report(label, 0, status, startPercent, "-");
                bool written = await Edl(line =>
                {
                    var match = ProgressPattern.Match(line);
                    if (!match.Success)
                    {
                        log($"[EDL] {line}");
                        return;
                    }
                    double percent = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    Report(label, percent, status, startPercent + share * percent / 100, match.Groups[2].Value);
                }, "w", label, file, $"--lun={lun}");
                log($"EDL_FLASH|{lun}|{label}|{Path.GetFileName(file)}|{(written ? "OK" : "FAIL")}");
                return written;
            }

            async Task<bool> Backup(int lun, string label, string file)
            {
                bool read = await Edl(null, "r", label, file, $"--lun={lun}");
                log($"EDL_BACKUP|{lun}|{label}|{file}|{(read ? "OK" : "FAIL")}");
                return read;
            }

            async Task<bool> EditRegionAsync()
            {
                if (countryCode is null)
                {
                    log("[Region] Country code KEEP: the device region stays as it is.");
                    return true;
                }
                if (model.RegionStrategy == RegionConvertStrategy.None)
                {
                    log($"[Region] {model.DisplayName} has no region edit; the country code stays as it is.");
                    return true;
                }

                var label = EvritraRegionService.DetectCountryPartition(model);
                var lun = rom.Partitions.FirstOrDefault(p => p.PartitionName.Equals(label, StringComparison.OrdinalIgnoreCase))?.Lun ?? 0;
                var backup = Path.Combine(workDir, label + ".backup.img");
                if (!await Backup(lun, label, backup))
                {
                    return false;
                }

                var data = await File.ReadAllBytesAsync(backup, token);
                bool fieldOnly = EvritraRegionService.IsFieldOnlyCountryPartition(label);
                var oldCode = EvritraRegionService.DetectCountryCodeLtbox(data, fieldOnly);
                if (oldCode is null)
                {
                    log($"[Region] No country code found in {label}; region not changed.");
                    return false;
                }
                var newCode = CountryCodeItem.NormalizeCountryCode(countryCode);
                int replaced = EvritraRegionService.PatchCountryCodeLtbox(data, oldCode, newCode, fieldOnly);
                log($"[Region] {label}: {oldCode} -> {newCode} ({replaced} field(s) patched).");

                var patched = Path.Combine(workDir, label + ".patched.img");
                await File.WriteAllBytesAsync(patched, data, token);
                return await Write(lun, label, patched, $"Writing {label} (region)", 100, 0);
            }
        }
        catch (OperationCanceledException)
        {
            log("[EDL] Flash stopped by user.");
            return false;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidDataException or ArgumentException)
        {
            log($"[EDL] Flash failed: {ex.Message}");
            return false;
        }
        finally
        {
            _stop = null;
        }
    }

    private void Report(string partName, double partPercent, string totalStatus, double totalPercent, string speedText)
    {
        ProgressChanged?.Invoke(this, (totalPercent, totalStatus));
        ProgressUpdated?.Invoke(this, new EdlFlashProgress(partName, partPercent, totalStatus, totalPercent, speedText));
    }

    private static long? ReadRollbackIndex(string avbToolPath, string image)
    {
        var match = RollbackPattern.Match(EvritraFirmwareGuard.ReadAvbInfo(avbToolPath, image));
        return match.Success ? long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }
}
