/*
 * Rewrites two-letter country codes followed by an XX or XE suffix inside partition image bytes,
 * and reads the product region from vendor_boot images. The file-based patchers load the whole
 * image into memory and find the first known code through DetectCountryCode. They then copy the
 * untouched file to a timestamped backup, replace every non-overlapping old-code pattern in place
 * with an equal-length replacement, and write the buffer back. The Ltbox methods work on
 * caller-supplied buffers and can limit matches to NUL- or block-delimited fields through
 * IsCountryField. Product region detection tries path markers first, then FDT property tokens
 * after a product_region name, then a vendor_boot v4 layout check followed by a plain byte search.
 */
using ZalnoTo.UI.Models;
using System.IO;

namespace ZalnoTo.UI.Services;

/// <summary>
/// Result record for region patching operations.
/// </summary>
public record RegionPatchResult(bool Success, string PreviousCode, string NewCode, string BackupPath, string ErrorMessage);

/// <summary>
/// Evritra Region Patcher Engine.
/// Searches for 2-letter country code footprints and country region flags
/// inside partition images and modifies them.
/// </summary>
public sealed class EvritraRegionService
{
    /// <summary>
    /// Search order matters: DetectCountryCode returns the first code in this list that occurs
    /// anywhere, not the match at the lowest offset. An image holding both USXX and ATXX therefore
    /// reports AT.
    /// </summary>
    private static readonly string[] CommonKnownCodes =
    {
        "AE", "AM", "AR", "AT", "AU", "AZ", "BE", "BG", "BH", "BR", "CA", "CH", "CL",
        "CN", "CO", "CR", "CY", "CZ", "DE", "DK", "EC", "EE", "EG", "ES", "FI", "FR",
        "GB", "GE", "GH", "GR", "GT", "HK", "HR", "HU", "ID", "IL", "IN", "IS", "IT",
        "JO", "JP", "KE", "KG", "KR", "KW", "KZ", "LB", "LT", "LV", "MA", "MD", "MX",
        "MY", "MZ", "NG", "NL", "NO", "NZ", "OM", "PA", "PE", "PH", "PK", "PL", "PT",
        "QA", "RO", "RS", "RU", "SA", "SE", "SG", "SI", "SK", "SV", "TH", "TJ", "TN",
        "TR", "TW", "TZ", "UA", "UG", "US", "UY", "UZ", "VE", "VN", "ZA"
    };

    /// <summary>
    /// Patches the country code inside an already-extracted country-carrying image.
    /// Detects the first matching `${CODE}XX`/`${CODE}XE` pair, backs the file up
    /// into `backup_region/`, then swaps every occurrence for
    /// `${targetCountryCode}${XE|XX}`.
    /// </summary>
    public static bool PatchPartitionFile(string imagePath, string targetCountryCode, bool isEuTarget, Action<string> log, out string backupPath)
    {
        // Assigned before any early return because out parameters must be set; callers get an
        // empty string whenever no backup was made.
        backupPath = string.Empty;
        // Normalization happens before validation, so the checks below and the replacement bytes
        // both use the normalized form.
        targetCountryCode = CountryCodeItem.NormalizeCountryCode(targetCountryCode);
        // KEEP acts as a skip request, and any value that is not two characters long is rejected
        // before the file is touched.
        if (targetCountryCode == "KEEP" || targetCountryCode.Length != 2)
        {
            log($"[Region] Invalid or skip country code '{targetCountryCode}'.");
            return false;
        }
        if (!File.Exists(imagePath))
        {
            log($"[Region] File not found: {imagePath}");
            return false;
        }

        // The whole image is held in memory. Replacements are made on this buffer and only reach
        // disk through the single write at the end.
        byte[] data = File.ReadAllBytes(imagePath);
        // Only the first detected code is patched, and other known codes in the image are left as
        // they are. The offset is used only in the log line.
        var (oldCode, oldExt, offset) = DetectCountryCode(data);
        if (oldCode is null)
        {
            log("[Region] Could not detect any known country code pattern in this image.");
            return false;
        }

        log($"[Region] Detected current country code: {oldCode}{oldExt} at offset 0x{offset:X}");

        // The backup folder sits beside the image. Its name carries the old code and a timestamp
        // with one-second resolution, and the copy uses overwrite, so two patches of the same file
        // within one second share one backup.
        string backupDir = Path.Combine(Path.GetDirectoryName(imagePath)!, "backup_region");
        Directory.CreateDirectory(backupDir);
        backupPath = Path.Combine(backupDir, $"{Path.GetFileNameWithoutExtension(imagePath)}_{oldCode}_{DateTime.Now:yyyyMMdd_HHmmss}.img");
        File.Copy(imagePath, backupPath, overwrite: true);
        log($"[Region] Saved safety backup to: {backupPath}");

        // The suffix follows the caller's flag, not the target code, so a non-EU code is written
        // with XE if the caller asks for it.
        string newExt = isEuTarget ? "XE" : "XX";
        // Both suffix variants of the old code are searched, so GBXX and GBXE in one image are
        // both rewritten to the same replacement, e.g. USXX when isEuTarget is false.
        byte[] findXX = System.Text.Encoding.ASCII.GetBytes($"{oldCode}XX");
        byte[] findXE = System.Text.Encoding.ASCII.GetBytes($"{oldCode}XE");
        byte[] replacement = System.Text.Encoding.ASCII.GetBytes($"{targetCountryCode}{newExt}");

        int replaced = 0;
        // XX occurrences are replaced before XE ones, and the sum counts every rewritten four-byte
        // match from both passes.
        replaced += ReplaceAllOccurrences(data, findXX, replacement);
        replaced += ReplaceAllOccurrences(data, findXE, replacement);

        // When nothing was replaced, the image on disk stays unchanged, but the backup copy
        // already exists and backupPath still points at it.
        if (replaced == 0)
        {
            log("[Region] No occurrences replaced.");
            return false;
        }

        File.WriteAllBytes(imagePath, data);
        log($"[Region] Successfully replaced {replaced} occurrence(s) with {targetCountryCode}{newExt}!");
        return true;
    }

    /// <summary>
    /// Full region patch. Backs up first, replaces the `${CODE}XX`/`${CODE}XE`
    /// footprint with the target code, and verifies post-patch that the new
    /// code exists.
    /// </summary>
    public static async Task<RegionPatchResult> PatchCountryCodeAsync(string imagePath, string targetCountryCode, string backupDirectory, bool isEuTarget, Action<string> log)
    {
        // The blocking file work runs on a thread-pool thread. Failures, including exceptions
        // raised inside the lambda, come back as a RegionPatchResult with Success false rather
        // than as a thrown exception.
        return await Task.Run(() =>
        {
            try
            {
                // Unlike PatchPartitionFile, there is no normalization here: only exactly two
                // characters in A to Z pass, so lowercase input or KEEP is rejected with this
                // message.
                if (targetCountryCode == null || targetCountryCode.Length != 2 || targetCountryCode.Any(c => c < 'A' || c > 'Z'))
                {
                    return new RegionPatchResult(false, null, null, null, "Country code must contain exactly two uppercase letters.");
                }
                if (!File.Exists(imagePath))
                {
                    return new RegionPatchResult(false, null, null, null, $"File not found: {imagePath}");
                }

                byte[] data = File.ReadAllBytes(imagePath);
                var (oldCode, oldExt, offset) = DetectCountryCode(data);
                if (oldCode is null)
                {
                    return new RegionPatchResult(false, null, null, null, "Could not detect any known country code pattern in this image.");
                }

                // Backups go to the caller's directory, which is created if absent; the file name
                // follows the same pattern as in PatchPartitionFile.
                Directory.CreateDirectory(backupDirectory);
                string backupPath = Path.Combine(backupDirectory, $"{Path.GetFileNameWithoutExtension(imagePath)}_{oldCode}_{DateTime.Now:yyyyMMdd_HHmmss}.img");
                File.Copy(imagePath, backupPath, overwrite: true);
                log($"[Region] Saved safety backup to: {backupPath}");

                string newExt = isEuTarget ? "XE" : "XX";
                byte[] findXX = System.Text.Encoding.ASCII.GetBytes($"{oldCode}XX");
                byte[] findXE = System.Text.Encoding.ASCII.GetBytes($"{oldCode}XE");
                byte[] replacement = System.Text.Encoding.ASCII.GetBytes($"{targetCountryCode}{newExt}");

                int replaced = 0;
                replaced += ReplaceAllOccurrences(data, findXX, replacement);
                replaced += ReplaceAllOccurrences(data, findXE, replacement);
                if (replaced == 0)
                {
                    // backupPath is returned so the caller can still find the copy taken before
                    // the failed attempt.
                    return new RegionPatchResult(false, oldCode, null, backupPath, "Pattern replacement failed in byte stream.");
                }

                File.WriteAllBytes(imagePath, data);
                // Re-reading from disk checks what was actually written. ReplaceAllOccurrences
                // serves here as a counter: it edits only this in-memory copy, and it returns how
                // many non-overlapping replacement patterns it found. That count must be at least
                // the number just written.
                byte[] verify = File.ReadAllBytes(imagePath);
                if (ReplaceAllOccurrences(verify, replacement, findXX) < replaced)
                {
                    return new RegionPatchResult(false, oldCode, null, backupPath, "Written data could not be verified.");
                }

                log($"[Region] Successfully replaced {replaced} occurrences of '{oldCode}' with '{targetCountryCode}{newExt}'.");
                // On success both codes carry their suffix, e.g. PreviousCode GBXX and NewCode
                // USXX.
                return new RegionPatchResult(true, oldCode + oldExt, targetCountryCode + newExt, backupPath, null);
            }
            catch (Exception ex)
            {
                // Exceptions from file access or from ReplaceAllOccurrences end up here; all path
                // fields are null even if a backup had already been written.
                return new RegionPatchResult(false, null, null, null, ex.Message);
            }
        });
    }

    /// <summary>
    /// Returns the partition label stored on the model as is, without checking it.
    /// </summary>
    public static string DetectCountryPartition(EvritraDeviceModelItem model) => model.CountryPartition;

    /// <summary>
    /// Searches the stream for common two letter country codes appended by XE or XX,
    /// e.g. ZAXX, GBXE. Returns (code, ext, offset) if found, else (null, null, -1).
    /// </summary>
    public static (string? Code, string? Ext, int Offset) DetectCountryCode(byte[] data)
    {
        // Codes are tried in list order, and for each code XX is tried before XE. Each candidate
        // triggers a scan of the whole buffer, so the cost grows with the list length times the
        // image size.
        foreach (string c in CommonKnownCodes)
        {
            foreach (string ext in new[] { "XX", "XE" })
            {
                byte[] target = System.Text.Encoding.ASCII.GetBytes(c + ext);
                int index = IndexOfSequence(data, target);
                if (index >= 0)
                {
                    return (c, ext, index);
                }
            }
        }
        // No match gives this sentinel tuple, which callers detect by Code being null.
        return (null, null, -1);
    }

    /// <summary>
    /// Partitions whose country codes are only patched where they form a whole field.
    /// </summary>
    public static bool IsFieldOnlyCountryPartition(string label) => label == "persist" || label == "proinfo";

    /// <summary>
    /// Convenience overload that searches from the start of the buffer.
    /// </summary>
    private static int IndexOfSequence(byte[] buffer, byte[] pattern) => IndexOfSequence(buffer, pattern, 0);

    private static int ReplaceAllOccurrences(byte[] buffer, byte[] find, byte[] replace)
    {
        // Equal lengths keep every byte after a match at its original offset, which in-place
        // patching of an image depends on.
        if (find.Length != replace.Length)
        {
            throw new ArgumentException("Find and replace byte patterns must have equal length for in-place patching.");
        }

        int count = 0;
        // The bound stops at the last start index where a full pattern still fits; a buffer
        // shorter than the pattern yields zero.
        for (int i = 0; i <= buffer.Length - find.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < find.Length; j++)
            {
                if (buffer[i + j] != find[j])
                {
                    match = false;
                    break;
                }
            }
            if (match)
            {
                Array.Copy(replace, 0, buffer, i, replace.Length);
                count++;
                // Skipping past the match keeps matches from overlapping. With find AAA and buffer
                // AAAAA, only the match at 0 is replaced, because scanning resumes at index 3 and
                // the loop ends.
                i += find.Length - 1;
            }
        }
        return count;
    }

    /// <summary>
    /// Block size that IsCountryField uses as the alignment counting as a left field boundary.
    /// </summary>
    private const int Ext4Block = 4096;

    /// <summary>
    /// The smallest header_size the parser accepts, and the minimum image length before the fixed
    /// header offsets are read; the last field read, at 2124, ends at 2128.
    /// </summary>
    public const int V4HeaderMinSize = 2128;

    /// <summary>
    /// Byte offset of the u32 DTB size field in the v4 header.
    /// </summary>
    public const int DtbSizeOffset = 2100;

    /// <summary>
    /// All offsets are absolute positions in the image. The Start values and UsedEnd are
    /// page-aligned, while each End value is its start plus the raw section size, without padding.
    /// </summary>
    public sealed record VendorBootLayout(
        int PageSize,
        int DtbStart,
        int DtbEnd,
        int TableStart,
        int TableEnd,
        int BootconfigStart,
        int BootconfigEnd,
        int UsedEnd);

    /// <summary>
    /// Country codes tried first by the strict detection.
    /// </summary>
    public static readonly string[] LtboxKnownCountryCodes =
    {
        "CN", "KR", "JP", "US", "GB", "DE", "FR", "IT", "ES", "NL", "AT", "BE", "BG",
        "HR", "CY", "CZ", "DK", "EE", "FI", "GR", "HU", "IE", "LV", "LT", "LU", "MT",
        "PL", "PT", "RO", "SK", "SI", "SE", "AU", "CA", "IN", "RU", "BR", "MX", "SA",
        "AE", "WW",
    };

    /// <summary>EU codes, which get the "XE" suffix instead of "XX".</summary>
    public static readonly HashSet<string> LtboxEuCountryCodes = new(new[] { "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT", "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Eight ASCII bytes that must open the image for ParseVendorBootLayout to accept it.
    /// </summary>
    private static readonly byte[] VendorBootMagic = System.Text.Encoding.ASCII.GetBytes("VNDRBOOT");

    /// <summary>
    /// A match counts as a country field only when it starts on a 4096-byte
    /// (ext4 block) boundary or after a NUL, and ends at the end of the data or before a NUL.
    /// </summary>
    public static bool IsCountryField(byte[] data, int index, int length)
    {
        // Evaluation order protects index 0: 0 % 4096 is 0, so the left test succeeds before
        // data[index - 1] would be read. The right test likewise checks for the end of the buffer
        // before reading data[index + length]. For example, USXX at offset 4096 followed by a 0
        // byte qualifies, while the same text at offset 10 preceded by a letter does not.
        bool leftBoundary = index % Ext4Block == 0 || data[index - 1] == 0;
        bool rightBoundary = index + length == data.Length || data[index + length] == 0;
        return leftBoundary && rightBoundary;
    }

    /// <summary>
    /// First known 2-letter code found as an intact `${code}XX`/`${code}XE` pair.
    /// With `fieldOnly`, only matches that form a whole field are counted — never
    /// bare scattered strings, which would patch unrelated data.
    /// </summary>
    public static string? DetectCountryCodeLtbox(byte[] data, bool fieldOnly)
    {
        // The Ltbox list is tried first, then the remaining common codes, and Distinct ensures
        // each code is tried once. Codes that appear only in the Ltbox list, such as WW, are found
        // here but not by DetectCountryCode.
        foreach (string code in LtboxKnownCountryCodes.Concat(CommonKnownCodes).Distinct())
        {
            // XE is tried before XX here, the reverse of the order in DetectCountryCode.
            foreach (string ext in new[] { "XE", "XX" })
            {
                byte[] pattern = System.Text.Encoding.ASCII.GetBytes(code + ext);
                // Advancing by one byte gives every occurrence a field check until one passes;
                // without fieldOnly, the first occurrence returns at once.
                for (int index = IndexOfSequence(data, pattern, 0); index >= 0; index = IndexOfSequence(data, pattern, index + 1))
                {
                    if (!fieldOnly || IsCountryField(data, index, pattern.Length))
                    {
                        return code;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// In-place replacement of `${oldCode}${XE|XX}` with `${newCode}${XE|XX}` where
    /// the pair appears, the suffix following whether the new code is an EU one.
    /// Throws if after patching the replacement is not found in the data.
    /// </summary>
    public static int PatchCountryCodeLtbox(byte[] data, string oldCode, string newCode, bool fieldOnly)
    {
        // Two-character codes make the pattern and the replacement both four bytes long, which the
        // in-place copy requires.
        if (oldCode.Length != 2 || newCode.Length != 2)
        {
            throw new ArgumentException($"Country codes must be two letters ({oldCode} -> {newCode}).");
        }
        // The suffix comes from the EU set, compared without regard to case: newCode FR gives
        // FRXE, and US gives USXX.
        byte[] replacement = System.Text.Encoding.ASCII.GetBytes(newCode + (LtboxEuCountryCodes.Contains(newCode) ? "XE" : "XX"));

        int replaced = 0;
        foreach (string ext in new[] { "XE", "XX" })
        {
            byte[] pattern = System.Text.Encoding.ASCII.GetBytes(oldCode + ext);
            // Resuming after the match keeps replacements from overlapping. A skipped non-field
            // match still advances by the pattern length, because continue runs the loop's step
            // expression.
            for (int index = IndexOfSequence(data, pattern, 0); index >= 0; index = IndexOfSequence(data, pattern, index + pattern.Length))
            {
                if (fieldOnly && !IsCountryField(data, index, pattern.Length))
                {
                    continue;
                }
                Array.Copy(replacement, 0, data, index, replacement.Length);
                replaced++;
            }
        }
        // Verification runs only when something was replaced; with zero replacements the buffer is
        // untouched and 0 is returned.
        if (replaced > 0 && IndexOfSequence(data, replacement, 0) < 0)
        {
            throw new InvalidDataException($"Post-patch verification failed: expected `{System.Text.Encoding.ASCII.GetString(replacement)}` not present in output.");
        }
        return replaced;
    }

    /// <summary>
    /// Parses a vendor_boot v4 header: 8-byte magic, u32 header_version, u32 page_size,
    /// ramdisk size at 24, header size at 2096, DTB size at 2100, ramdisk table size at
    /// 2112 and bootconfig size at 2124. Sections follow the header, each page-aligned.
    /// </summary>
    public static bool ParseVendorBootLayout(byte[] image, out VendorBootLayout layout)
    {
        // Set first so the out parameter is assigned on every false return.
        layout = null!;
        // Requiring 2128 bytes keeps every fixed-offset read below inside the array.
        if (image == null || image.Length < V4HeaderMinSize)
        {
            return false;
        }
        for (int i = 0; i < VendorBootMagic.Length; i++)
        {
            if (image[i] != VendorBootMagic[i])
            {
                return false;
            }
        }
        // BitConverter reads in host byte order, and only header version 4 is accepted.
        if (BitConverter.ToUInt32(image, 8) != 4) // header_version
        {
            return false;
        }
        uint pageSize = BitConverter.ToUInt32(image, 12);
        // A power of two has a single set bit, so clearing the lowest set bit leaves zero: 4096 &
        // 4095 is 0, while 3000 & 2999 is not.
        if (pageSize == 0 || (pageSize & (pageSize - 1)) != 0) // must be a power of two
        {
            return false;
        }
        // Sizes are widened to long so the alignment sums below cannot overflow before they are
        // compared with the image length.
        long ramdiskSize = BitConverter.ToUInt32(image, 24);
        long headerSize = BitConverter.ToUInt32(image, 2096);
        long dtbSize = BitConverter.ToUInt32(image, DtbSizeOffset);
        long tableSize = BitConverter.ToUInt32(image, 2112);
        long bootconfigSize = BitConverter.ToUInt32(image, 2124);
        // Requiring header_size to be at most page_size means the header occupies exactly one page
        // once aligned.
        if (headerSize < V4HeaderMinSize || headerSize > pageSize)
        {
            return false;
        }

        // Rounds up to a multiple of align: AlignUp(5000, 4096) is 8192, and an exact multiple
        // stays unchanged.
        long AlignUp(long val, long align) => (val + align - 1) / align * align;
        // Example with page 4096, header 2128, ramdisk 5000, DTB 3000, table 0 and bootconfig 100.
        // DtbStart is 4096 + 8192 = 12288 and DtbEnd is 15288. TableStart and BootconfigStart are
        // both 16384, BootconfigEnd is 16484, and UsedEnd is 20480.
        long dtbStart = AlignUp(headerSize, pageSize) + AlignUp(ramdiskSize, pageSize);
        long dtbEnd = dtbStart + dtbSize;
        long tableStart = dtbStart + AlignUp(dtbSize, pageSize);
        long tableEnd = tableStart + tableSize;
        long bootconfigStart = tableStart + AlignUp(tableSize, pageSize);
        long bootconfigEnd = bootconfigStart + bootconfigSize;
        long usedEndAbs = bootconfigStart + AlignUp(bootconfigSize, pageSize);
        // Every stored value is at most usedEndAbs or dtbEnd, and both are bounded by image.Length
        // here, so the int casts below cannot truncate.
        if (usedEndAbs > image.Length || dtbEnd > image.Length || dtbStart < 0 || dtbSize < 0)
        {
            return false;
        }
        layout = new VendorBootLayout((int)pageSize, (int)dtbStart, (int)dtbEnd, (int)tableStart, (int)tableEnd, (int)bootconfigStart, (int)bootconfigEnd, (int)usedEndAbs);
        return true;
    }

    /// <summary>
    /// Contiguous FDT blob ranges covering the DTB area, stopping at trailing zero
    /// padding. Null if any FDT magic is off or DTB bytes run out.
    /// </summary>
    public static List<(int Offset, int Size)>? GetFdtRanges(byte[] image, int dtbStart, int dtbSize)
    {
        // An empty or out-of-bounds DTB area yields null rather than an empty list.
        if (image == null || dtbStart < 0 || dtbSize <= 0 || dtbStart + dtbSize > image.Length)
        {
            return null;
        }
        var ranges = new List<(int, int)>();
        int cursor = dtbStart;
        int end = dtbStart + dtbSize;
        while (cursor < end)
        {
            bool allZeros = true;
            // The scan reruns from the cursor to the end on each pass, so the loop stops as soon
            // as only zero bytes remain, including padding after the last blob.
            for (int i = cursor; i < end; i++)
            {
                if (image[i] != 0)
                {
                    allZeros = false;
                    break;
                }
            }
            if (allZeros)
            {
                break; // trailing zero padding is done
            }
            // Eight bytes are needed to read the magic and totalsize fields.
            if (cursor + 8 > end)
            {
                return null;
            }
            // FDT header fields are big-endian, so the bytes are assembled by hand instead of
            // through BitConverter; 0xd00dfeed is the devicetree magic.
            if ((image[cursor] << 24 | image[cursor + 1] << 16 | image[cursor + 2] << 8 | image[cursor + 3]) != unchecked((int)0xd00dfeed))
            {
                return null;
            }
            uint totalSize = (uint)image[cursor + 4] << 24 | (uint)image[cursor + 5] << 16 | (uint)image[cursor + 6] << 8 | image[cursor + 7];
            // Forty bytes is the size of an FDT header. A smaller totalsize, or one that runs past
            // the DTB area, fails the whole scan.
            if (totalSize < 40 || cursor + totalSize > end)
            {
                return null;
            }
            ranges.Add((cursor, (int)totalSize));
            // Blobs must sit back to back, with the next header expected right after totalsize
            // bytes. For example, blobs of 0x1000 and 0x800 bytes give ranges at dtbStart and at
            // dtbStart + 0x1000.
            cursor += (int)totalSize;
        }
        // An area that begins with zero padding produces an empty list, which is reported as null.
        return ranges.Count > 0 ? ranges : null;
    }

    /// <summary>
    /// Detects the product region ("PRC" or "ROW"): path-based detection first
    /// (`_ROW_`/`_PRC_` filename or folder markers), then the image contents.
    /// </summary>
    public static string? DetectProductRegion(string vendorBootPath)
    {
        if (string.IsNullOrWhiteSpace(vendorBootPath))
        {
            return null;
        }

        // Upper-casing lets markers match in any case. Both path separator styles are accepted,
        // and ROW is checked before PRC when a path carries both markers.
        string upper = vendorBootPath.ToUpperInvariant();
        if (upper.Contains("_ROW_") || upper.Contains("\\ROW\\") || upper.Contains("/ROW/") || upper.Contains("_ROW."))
        {
            return "ROW";
        }
        if (upper.Contains("_PRC_") || upper.Contains("\\PRC\\") || upper.Contains("/PRC/") || upper.Contains("_PRC."))
        {
            return "PRC";
        }

        // With no path marker, the file contents decide; a missing or unreadable file gives null
        // instead of an exception.
        if (!File.Exists(vendorBootPath))
        {
            return null;
        }
        byte[] data;
        try
        {
            data = File.ReadAllBytes(vendorBootPath);
        }
        catch
        {
            return null;
        }
        return DetectProductRegionFromBytes(data);
    }

    public static string? DetectProductRegionFromBytes(byte[] data)
    {
        if (data == null || data.Length == 0)
        {
            return null;
        }
        // The trailing NUL makes the search match the complete name, not a longer name that merely
        // starts with product_region.
        const string pattern = "product_region\0";
        byte[] patternBytes = System.Text.Encoding.ASCII.GetBytes(pattern);
        // Local reader for big-endian u32 values as stored in FDT structures; callers check bounds
        // before using it.
        uint Be32(int s) => (uint)data[s] << 24 | (uint)data[s + 1] << 16 | (uint)data[s + 2] << 8 | data[s + 3];

        int pos = 0;
        while (true)
        {
            int found = IndexOfSequence(data, patternBytes, pos);
            if (found < 0)
            {
                break;
            }
            // past this occurrence, 4-byte aligned
            int offset = (found + patternBytes.Length + 3) & ~3;

            // Up to 16 following properties are examined, and each must begin with token 3,
            // otherwise the walk for this occurrence ends. For example, a match at offset 100 puts
            // the first candidate at (100 + 15 + 3) & ~3 = 116.
            for (int hop = 0; hop < 16; hop++)
            {
                if (offset + 8 > data.Length || Be32(offset) != 3) // FDT_PROP
                {
                    break;
                }
                int len = (int)Be32(offset + 4);
                int valOff = offset + 12; // skip FDT_PROP + len + nameoff
                if (valOff + len > data.Length)
                {
                    break;
                }
                // The value text is cut at its first NUL, so a stored PRC followed by a terminator
                // compares equal to PRC.
                string val = System.Text.Encoding.ASCII.GetString(data, valOff, len).Split('\0')[0];
                if (val == "PRC")
                {
                    return "PRC";
                }
                if (val == "ROW")
                {
                    return "ROW";
                }
                // The next property starts after the value, padded to a 4-byte boundary: a value
                // at offset 128 with length 4 moves the cursor to 132.
                offset = (valOff + len + 3) & ~3;
            }

            // The search resumes past this name, so each occurrence is tried in turn.
            pos = found + patternBytes.Length;
        }

        // fallback: with a valid vendor_boot layout and FDT ranges, look for the exact "ROW"/"PRC" value
        if (ParseVendorBootLayout(data, out var layout))
        {
            // This stage runs only when the image parses as a vendor_boot v4 and its DTB area
            // holds valid FDT blobs; the byte search that follows still covers the whole image.
            var ranges = GetFdtRanges(data, layout.DtbStart, layout.DtbEnd - layout.DtbStart);
            if (ranges != null && ranges.Count > 0)
            {
                int prc = IndexOfSequence(data, System.Text.Encoding.ASCII.GetBytes(pattern + "PRC"));
                int row = IndexOfSequence(data, System.Text.Encoding.ASCII.GetBytes(pattern + "ROW"));
                // ROW takes precedence when both sequences are present.
                if (row >= 0)
                {
                    return "ROW";
                }
                if (prc >= 0)
                {
                    return "PRC";
                }
            }
        }

        return null;
    }

    private static int IndexOfSequence(byte[] buffer, byte[] pattern, int startIndex)
    {
        // A start that is out of range, or one where the pattern can no longer fit, returns -1,
        // which also ends the caller loops that step past the last match.
        if (startIndex < 0 || startIndex > buffer.Length - pattern.Length)
        {
            return -1;
        }
        int index = buffer.AsSpan(startIndex).IndexOf(pattern);
        // Span IndexOf reports a position relative to the slice, so startIndex is added back to
        // give an absolute offset.
        return index < 0 ? -1 : startIndex + index;
    }
}
