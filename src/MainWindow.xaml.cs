/*
 * Runs a tablet firmware-flashing tool's window. Loading a firmware folder fills a filterable
 * partition list and detects a loader, the ROM region, the AVB fingerprint and the rollback
 * indexes. Flashing waits for a stable 9008 port and a confirmation dialog, then drives a
 * five-step pipeline. Device-status and flash-progress events can arrive off the UI thread and are
 * marshalled through the Dispatcher into progress bars, pipeline steps and the log. Every message
 * passes through AppendLog, which feeds a daily log file, the on-screen log and a raw line list
 * that a host suite can read or subscribe to. The fastboot, ADB, reboot and root panels call
 * static service methods with AppendLog as their output sink, sharing the loaded ROM package, its
 * region and fingerprint, and the flags that block a second flash.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZalnoTo.UI.Models;
using ZalnoTo.UI.Services;
using Microsoft.Win32;

namespace ZalnoTo.UI
{
    public partial class MainWindow : Window
    {
        private readonly EvritraRomPackageService _roms = new();
        private readonly EvritraPathService _paths;
        private readonly EvritraDeviceService _deviceService;
        private readonly EvritraEdlFlashService _flashService;
        /// <summary>
        /// Entries of the currently loaded ROM. The grid binds to the collection's default view, so
        /// the search filter hides rows without changing the collection that selection counts and
        /// flashing read.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<PartitionEntry> _partitions = new();
        /// <summary>
        /// Polls device status on the UI thread's dispatcher. It is started only by the Loaded
        /// handler.
        /// </summary>
        private readonly DispatcherTimer _devicePollTimer;
        
        /// <summary>
        /// True only from the confirmed start of a flash until its finally block. Together with
        /// _portWaitCts it keeps StartFlash_Click from starting a second run.
        /// </summary>
        private bool _isFlashing;
        /// <summary>
        /// Non-null only while StartFlash_Click waits for a stable port. StopFlash_Click cancels
        /// it, and it is reset to null before the using declaration disposes it, so a later Stop
        /// never reaches a disposed source.
        /// </summary>
        private CancellationTokenSource? _portWaitCts;
        private RomPackage? _romPackage;
        private readonly ICollectionView _partitionView;
        /// <summary>
        /// These five fields mirror the latest progress event and feed GetSuiteProgressSnapshot.
        /// Their initial values are what the snapshot reports before any flash has run.
        /// </summary>
        private string _currentPartName = "Part";
        private double _currentPartPercent;
        private string _totalStatusText = "Ready";
        private double _totalPercent;
        private string _currentSpeedText = "-";
        /// <summary>
        /// Decides which provider list the root panel shows, which release source
        /// FetchReleaseForCurrentFamily picks, and which auto-patch family FlashRootBoot_Click
        /// uses.
        /// </summary>
        private string _selectedRootFamily = "KernelSU";
        private RootReleaseInfo? _currentRootRelease;
        /// <summary>
        /// Fingerprint read from the last loaded ROM, or null when it could not be read. It
        /// supplies the model name in CreateRomModel and the SDK segment for auto-patching.
        /// </summary>
        private string? _firmwareFingerprint;
        public event EventHandler<string>? SuiteLogSnapshotChanged;
        public event EventHandler<string>? SuiteDeviceStatusChanged;
        public event EventHandler<string>? SuiteProgressSnapshotChanged;
        public event EventHandler? LogoutRequested;
        /// <summary>
        /// Raw messages in arrival order, without timestamps or display formatting. The suite log
        /// snapshot is built from this list, not from the text box.
        /// </summary>
        private readonly List<string> _suiteLogLines = new();
        private CancellationTokenSource? _rootDownloadCts;
        /// <summary>
        /// Manager APK from the last successful download or auto-patch. It is used for the ADB
        /// install steps.
        /// </summary>
        private string? _downloadedRootAssetPath;
        private string _selectedDeviceRegion = "PRC"; // PRC = Internal China (_CN), ROW = Global (_ZA)
        private string? _romRegion = null; // Read from the ROM's vendor_boot.img: "PRC", "ROW", or null if unknown
        /// <summary>
        /// Maps pipeline step numbers 1 to 5 (port, model check, loader, writing, finalize) to
        /// their state. A step that reaches Success or Failed stays there until ResetFlashPipeline
        /// clears the map.
        /// </summary>
        private readonly Dictionary<int, FlashStepState> _stepStates = new();

        public MainWindow()
        {
            InitializeComponent();
            _paths = EvritraPathService.Locate();
            _deviceService = new EvritraDeviceService();
            _flashService = new EvritraEdlFlashService();

            // The filter is attached before the grid receives the view, so the first render
            // already applies the search box text.
            _partitionView = CollectionViewSource.GetDefaultView(_partitions);
            _partitionView.Filter = FilterPartition;
            PartitionDataGrid.ItemsSource = _partitionView;

            CountryCodeComboBox.ItemsSource = CountryCodeItem.SupportedCountries;
            // Code elsewhere treats a selected item whose Code is KEEP, or no selection, as
            // leaving the device's country code unchanged.
            CountryCodeComboBox.SelectedIndex = 0;

            // Service events are wired here. Each handler queues its work to the Dispatcher
            // because the services may raise events from worker threads.
            _flashService.ProgressChanged += FlashService_ProgressChanged;
            _flashService.ProgressUpdated += FlashService_ProgressUpdated;
            _deviceService.DeviceStatusChanged += DeviceService_DeviceStatusChanged;

            _devicePollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2.5)
            };
            // Each tick starts a refresh without waiting for the previous one to finish. Results
            // reach the UI only through DeviceStatusChanged, not through this lambda.
            _devicePollTimer.Tick += async (_, _) => await _deviceService.RefreshAsync();

            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _devicePollTimer.Start();
            await _deviceService.RefreshAsync();
            // Choosing the default family fills the provider list and starts the first release
            // lookup.
            SelectRootFamily("KernelSU"); // Default selection
        }

        /// <summary>
        /// Collapses the standalone header and the built-in log column so a host suite can show its
        /// own. Every element is checked for null before it is changed.
        /// </summary>
        public void ConfigureForSuiteEmbedding()
        {
            if (StandaloneHeaderBar is not null)
            {
                StandaloneHeaderBar.Visibility = Visibility.Collapsed;
            }
            if (HeaderRow is not null)
            {
                HeaderRow.Height = new GridLength(0);
            }

            if (InternalLogColumn is not null)
            {
                InternalLogColumn.Width = new GridLength(0);
            }
            if (InternalLogSpacerColumn is not null)
            {
                InternalLogSpacerColumn.Width = new GridLength(0);
            }
            if (InternalLogBorder is not null)
            {
                InternalLogBorder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Refreshes device status once and logs a ready line. The poll timer is started only by
        /// the Loaded handler, not here.
        /// </summary>
        public async Task InitializeForSuiteAsync()
        {
            await _deviceService.RefreshAsync();
            AppendLog("[ZalnoTo] Unified Zalnoto ready.");
        }

        public string GetSuiteLogText() => string.Join(Environment.NewLine, _suiteLogLines);
        public string GetSuiteDeviceStatus() => _deviceService.CurrentStatusText;
        /// <summary>
        /// Five tab-separated fields, with percentages formatted with one decimal in invariant
        /// culture. Before any flash the snapshot is "Part\t0.0\tReady\t0.0\t-".
        /// </summary>
        public string GetSuiteProgressSnapshot() => string.Join(
            '\t',
            _currentPartName,
            _currentPartPercent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
            _totalStatusText,
            _totalPercent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
            _currentSpeedText);
        /// <summary>
        /// Each news line is logged with a prefix, so it also lands in the log file and the suite
        /// snapshot.
        /// </summary>
        public void AppendSuiteNews(IReadOnlyList<string> lines)
        {
            foreach (var line in lines)
            {
                AppendLog($"[Suite News] {line}");
            }
        }

        /// <summary>
        /// Clears both the on-screen text and the raw line list, then raises the snapshot event
        /// with an empty string so a host mirror empties too.
        /// </summary>
        public void ClearSuiteLog()
        {
            LogTextBox.Clear();
            _suiteLogLines.Clear();
            SuiteLogSnapshotChanged?.Invoke(this, string.Empty);
        }

        /// <summary>
        /// Reuses the Stop button handler, so a suite stop also cancels a port wait and marks steps
        /// 4 and 5 failed.
        /// </summary>
        public void RequestSuiteStop()
        {
            StopFlash_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// May be called from a service thread, so every control update is queued to the
        /// Dispatcher.
        /// </summary>
        private void DeviceService_DeviceStatusChanged(object? sender, string status)
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (StandaloneDeviceStatusText is not null)
                {
                    StandaloneDeviceStatusText.Text = "Device: " + status;
                }
                if (InternalDeviceStatusText is not null)
                {
                    InternalDeviceStatusText.Text = "Device: " + status;
                }

                // A detected port replaces the whole port list with that single entry. When
                // nothing is detected, the list and any text the user typed stay as they are.
                if (!string.IsNullOrWhiteSpace(_deviceService.DetectedComPort))
                {
                    PortComboBox.Items.Clear();
                    PortComboBox.Items.Add(_deviceService.DetectedComPort);
                    PortComboBox.SelectedIndex = 0;
                }

                SuiteDeviceStatusChanged?.Invoke(this, status);
            });
        }

        /// <summary>
        /// Reports overall progress only. Unlike ProgressUpdated, it never touches the partition
        /// bar or the pipeline steps.
        /// </summary>
        private void FlashService_ProgressChanged(object? sender, (double percentage, string status) e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                _totalPercent = e.percentage;
                _totalStatusText = e.status;
                // The bar value is clamped to 0–100, while the text shows the raw percentage, so
                // 104.2 draws a full bar and reads "104%".
                TotalProgressBar.Value = Math.Clamp(e.percentage, 0, 100);
                TotalProgressText.Text = e.status;
                TotalProgressPercentText.Text = $"{e.percentage:0}%";
                SuiteProgressSnapshotChanged?.Invoke(this, GetSuiteProgressSnapshot());
            });
        }

        /// <summary>
        /// Copies a detailed progress report into the snapshot fields and both bars, then infers
        /// the pipeline step from keywords in the status text.
        /// </summary>
        private void FlashService_ProgressUpdated(object? sender, EdlFlashProgress p)
        {
            Dispatcher.InvokeAsync(() =>
            {
                _currentPartName = p.PartName;
                _currentPartPercent = p.PartPercent;
                _totalStatusText = p.TotalStatus;
                _totalPercent = p.TotalPercent;
                _currentSpeedText = p.SpeedText;

                PartProgressBar.Value = Math.Clamp(p.PartPercent, 0, 100);
                PartProgressText.Text = $"Partition: {p.PartName} ({p.SpeedText})";
                PartProgressPercentText.Text = $"{p.PartPercent:0}%";

                TotalProgressBar.Value = Math.Clamp(p.TotalPercent, 0, 100);
                TotalProgressText.Text = p.TotalStatus;
                TotalProgressPercentText.Text = $"{p.TotalPercent:0}%";

                // The tests run in order, so a status containing both "Sahara" and "Writing"
                // counts as step 3. Statuses that match no keyword leave the steps unchanged.
                if (p.TotalStatus.Contains("Sahara", StringComparison.OrdinalIgnoreCase))
                {
                    SetFlashStep(3, FlashStepState.Running, $"{p.PartPercent:0}%");
                }
                else if (p.TotalStatus.Contains("Firehose", StringComparison.OrdinalIgnoreCase) ||
                         p.TotalStatus.Contains("Writing", StringComparison.OrdinalIgnoreCase) ||
                         p.TotalStatus.Contains("rawprogram", StringComparison.OrdinalIgnoreCase))
                {
                    // Reaching Firehose or writing implies the Sahara stage finished, so step 3 is
                    // marked Success first. Because Success is sticky, a later Sahara status
                    // cannot move it back to Running.
                    SetFlashStep(3, FlashStepState.Success, "Loaded");
                    SetFlashStep(4, FlashStepState.Running, $"{p.PartName} ({p.PartPercent:0}%)");
                }
                else if (p.TotalStatus.Contains("Complete", StringComparison.OrdinalIgnoreCase) ||
                         p.TotalStatus.Contains("Reboot", StringComparison.OrdinalIgnoreCase))
                {
                    SetFlashStep(4, FlashStepState.Success, "Done");
                    SetFlashStep(5, FlashStepState.Running, "Finalizing");
                }
                SuiteProgressSnapshotChanged?.Invoke(this, GetSuiteProgressSnapshot());
            });
        }

        /// <summary>
        /// Central log sink. It is passed as a callback to every service, so it must accept calls
        /// from any thread.
        /// </summary>
        private void AppendLog(string message)
        {
            // File logging is best effort. Any IO failure is swallowed so logging never throws
            // into the caller, and the on-screen log below still updates.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MagicOPlusSuite", "logs");
                Directory.CreateDirectory(dir);
                // One file per local day, for example evritra_20250101.log. Every line carries a
                // millisecond timestamp.
                File.AppendAllText(Path.Combine(dir, $"evritra_{DateTime.Now:yyyyMMdd}.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch
            {
            }

            // Everything that touches controls or _suiteLogLines runs through the Dispatcher, so
            // the line list is only ever changed on the UI thread, even when a service logs from a
            // worker thread.
            Dispatcher.InvokeAsync(() =>
            {
                var timestamp = DateTime.Now.ToString("HH:mm:ss");
                LogTextBox.AppendText($"[{timestamp}] {FormatLogForDisplay(message)}\n");
                LogTextBox.ScrollToEnd();
                // The text box shows the formatted form, while the suite list keeps the raw
                // message.
                _suiteLogLines.Add(message);
                SuiteLogSnapshotChanged?.Invoke(this, GetSuiteLogText());
            });
        }

        /// <summary>
        /// Turns pipe-separated partition records into a readable line. "EDL_FLASH|0|a|b|c" becomes
        /// "[Flash] LUN 0 &gt; a &gt; b &gt; c"; fields after the fifth are dropped, and any other
        /// message is returned unchanged.
        /// </summary>
        internal static string FormatLogForDisplay(string message)
        {
            var parts = message.Split('|');
            if (parts.Length >= 5 && parts[0] is "EDL_FLASH" or "EDL_BACKUP")
            {
                var action = parts[0] == "EDL_FLASH" ? "Flash" : "Backup";
                return $"[{action}] LUN {parts[1]} > {parts[2]} > {parts[3]} > {parts[4]}";
            }
            return message;
        }

        private void NavButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button clickedButton)
            {
                return;
            }

            // The Tag value "Active" marks the highlighted button. All four are cleared first so
            // that only the clicked one keeps it.
            NavEdlBtn.Tag = null;
            NavFastbootBtn.Tag = null;
            NavRootBtn.Tag = null;
            NavToolsBtn.Tag = null;
            clickedButton.Tag = "Active";

            PanelEdl.Visibility = Visibility.Collapsed;
            PanelFastboot.Visibility = Visibility.Collapsed;
            PanelRoot.Visibility = Visibility.Collapsed;
            PanelTools.Visibility = Visibility.Collapsed;

            // A sender that matches none of the four buttons leaves every panel collapsed.
            if (clickedButton == NavEdlBtn)
            {
                PanelEdl.Visibility = Visibility.Visible;
            }
            else if (clickedButton == NavFastbootBtn)
            {
                PanelFastboot.Visibility = Visibility.Visible;
            }
            else if (clickedButton == NavRootBtn)
            {
                PanelRoot.Visibility = Visibility.Visible;
            }
            else if (clickedButton == NavToolsBtn)
            {
                PanelTools.Visibility = Visibility.Visible;
            }
        }

        private async void RefreshDevice_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[Device] Scanning USB interfaces...");
            var status = await _deviceService.RefreshAsync();
            AppendLog($"[Device] Scan result: {status}");
        }

        /// <summary>
        /// The null check covers calls made while the window is still being built. With an existing
        /// firmware folder the new mode reruns detection; otherwise only the current loader is
        /// re-described.
        /// </summary>
        private void LoaderModeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (FwPathTextBox != null && !string.IsNullOrWhiteSpace(FwPathTextBox.Text) && Directory.Exists(FwPathTextBox.Text.Trim()))
            {
                AutoDetectFirehoseLoader(FwPathTextBox.Text.Trim());
            }
            else
            {
                UpdateLoaderInfo();
            }
        }

        /// <summary>
        /// Logs a description only when the box holds an existing file path, so typing a partial
        /// path logs nothing.
        /// </summary>
        private void UpdateLoaderInfo()
        {
            if (LoaderTextBox == null) return;
            var text = LoaderTextBox.Text.Trim();
            if (File.Exists(text))
            {
                var info = EvritraEdlFlashService.InspectLoader(text);
                AppendLog($"[Loader] {info.Description}");
            }
        }

        private void BrowseCustomFirehose_Click(object sender, RoutedEventArgs e)
        {
            // Mode index 1 accepts manifests only, index 2 accepts loader binaries only, and any
            // other index, including no selection, accepts both.
            int modeIndex = LoaderModeComboBox?.SelectedIndex ?? 0;
            string filter = modeIndex switch
            {
                1 => "Sahara Manifest (*.xml;*.x)|*.xml;*.x|All files (*.*)|*.*",
                2 => "Firehose Loader (*.elf;*.mbn)|*.elf;*.mbn|All files (*.*)|*.*",
                _ => "Qualcomm Loaders (*.xml;*.x;*.elf;*.mbn)|*.xml;*.x;*.elf;*.mbn|All files (*.*)|*.*"
            };

            var dialog = new OpenFileDialog
            {
                Title = "Select Qualcomm Firehose Loader (.elf / .mbn) or Manifest (.xml / .x)",
                Filter = filter
            };

            if (dialog.ShowDialog() == true)
            {
                LoaderTextBox.Text = dialog.FileName;
                UpdateLoaderInfo();
                AppendLog("[Firehose] Manual loader selected: " + Path.GetFileName(dialog.FileName));
            }
        }

        private void LoaderTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLoaderInfo();
        }

        /// <summary>
        /// Fills the loader box from the firmware folder according to the loader mode. It searches
        /// all subfolders, so the folder may be a package root or its images folder.
        /// </summary>
        private void AutoDetectFirehoseLoader(string romFolder)
        {
            if (string.IsNullOrWhiteSpace(romFolder) || !Directory.Exists(romFolder)) return;
            int modeIndex = LoaderModeComboBox?.SelectedIndex ?? 0;

            try
            {
                // Modes 0 and 1 look for a manifest first. Mode 1 stops when none is found, mode 0
                // falls through to single-loader search, and mode 2 skips manifests entirely.
                if (modeIndex is 0 or 1)
                {
                    // The .xml manifest wins over .x, and the first file the enumeration yields
                    // anywhere under the folder is used.
                    var manifest = Directory.EnumerateFiles(romFolder, "qsahara_device_programmer.xml", SearchOption.AllDirectories).FirstOrDefault()
                               ?? Directory.EnumerateFiles(romFolder, "qsahara_device_programmer.x", SearchOption.AllDirectories).FirstOrDefault();
                    
                    if (manifest != null)
                    {
                        LoaderTextBox.Text = manifest;
                        UpdateLoaderInfo();
                        AppendLog("[Sahara] Auto-detected manifest: " + Path.GetFileName(manifest));
                        return;
                    }
                    else if (modeIndex == 1)
                    {
                        AppendLog("[Sahara] Multi-image manifest mode selected, but no qsahara_device_programmer manifest found in ROM folder.");
                        UpdateLoaderInfo();
                        return;
                    }
                }

                // Names in preference order. The ddr and lite variants come first, then generic,
                // eMMC and UFS names.
                var candidateNames = new[]
                {
                    "prog_firehose_ddr.elf", "prog_firehose_lite.elf", "prog_firehose_ddr.mbn", "prog_firehose_lite.mbn",
                    "prog_firehose.elf", "prog_firehose.mbn", "prog_emmc_firehose.mbn", "prog_ufs_firehose.elf",
                    "prog_ufs_firehose.mbn"
                };

                // Exact-name matches are ranked by their position in the list, and ties such as
                // the same name in two subfolders are broken by full path alphabetically.
                var loader = Directory.EnumerateFiles(romFolder, "*", SearchOption.AllDirectories)
                    .Where(f => candidateNames.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
                    .OrderBy(f => Array.IndexOf(candidateNames, Path.GetFileName(f)))
                    .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();

                if (loader != null)
                {
                    LoaderTextBox.Text = loader;
                    UpdateLoaderInfo();
                    AppendLog("[Firehose] Auto-detected single loader: " + Path.GetFileName(loader));
                }
                else
                {
                    // Last resort: any file whose name contains "firehose" and ends in .elf or
                    // .mbn. When none exists, the loader box keeps its previous text.
                    var anyLoader = Directory.GetFiles(romFolder, "*firehose*", SearchOption.AllDirectories)
                        .FirstOrDefault(f => f.EndsWith(".elf", StringComparison.OrdinalIgnoreCase) || 
                                             f.EndsWith(".mbn", StringComparison.OrdinalIgnoreCase));
                    
                    if (anyLoader != null)
                    {
                        LoaderTextBox.Text = anyLoader;
                        UpdateLoaderInfo();
                        AppendLog("[Firehose] Auto-detected single loader: " + Path.GetFileName(anyLoader));
                    }
                    else
                    {
                        UpdateLoaderInfo();
                    }
                }
            }
            catch (Exception ex)
            {
                // An enumeration error such as an unreadable subfolder ends the scan; the message
                // is logged and the loader box keeps its previous text.
                AppendLog("[Firehose] Loader scan: " + ex.Message);
            }
        }

        private void BrowseFw_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Select Evritra ROM Firmware folder (containing rawprogram*.xml or images)"
            };
            if (dialog.ShowDialog() == true)
            {
                FwPathTextBox.Text = dialog.FolderName;
            }
        }

        private async void FwPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Fires on every keystroke, but a load happens only once the text has stayed the same
            // for half a second and names an existing folder, so the drive root and parent
            // folders that a typed path passes through are not scanned on the way.
            var path = FwPathTextBox.Text.Trim();
            await Task.Delay(500);
            if (path == FwPathTextBox.Text.Trim() && Directory.Exists(path))
            {
                // The load runs first and sets _romPackage, so the loader scan can use the images
                // folder reported by the package instead of the typed path.
                LoadRomFolder(path);
                AutoDetectFirehoseLoader(_romPackage?.ImagesFolder ?? path);
            }
        }

        /// <summary>
        /// Builds everything that depends on the firmware folder: the partition list, the region
        /// badge and suggestion, the AVB fingerprint and the rollback indexes of two images. Each
        /// step only logs its own failure, except that an exception outside the per-image block
        /// ends the whole load.
        /// </summary>
        private void LoadRomFolder(string path)
        {
            try
            {
                AppendLog($"[ROM] Loading partition list from: {path}...");
                // If Load throws, the previous package and list stay in place, because _romPackage
                // and _partitions are only changed after it returns.
                _romPackage = _roms.Load(path);
                _partitions.Clear();
                foreach (var p in _romPackage.Partitions)
                {
                    // Each entry reports selection changes, so ticking a single row updates the
                    // count text and the header checkbox.
                    p.PropertyChanged += PartitionEntry_PropertyChanged;
                    _partitions.Add(p);
                }
                UpdatePartitionCount();

                // Region detection reads only vendor_boot.img from the images folder. A null
                // result means the ROM region is unknown, which also disables the cross-region
                // checks later.
                var detectedRegion = EvritraRegionService.DetectProductRegion(
                    Path.Combine(_romPackage.ImagesFolder, "vendor_boot.img"));
                _romRegion = detectedRegion;

                // Update UI badge
                if (RegionBadgeBorder != null && RegionBadgeText != null)
                {
                    if (detectedRegion != null)
                    {
                        RegionBadgeText.Text = $"Region: {detectedRegion}";
                        RegionBadgeBorder.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        RegionBadgeText.Text = "Region: Unknown";
                        RegionBadgeBorder.Visibility = Visibility.Visible;
                    }
                }

                AppendLog(detectedRegion == null
                    ? "[Region] Firmware region unavailable (vendor_boot has no product_region)."
                    : $"[Region] Firmware region: {detectedRegion} (read from vendor_boot.img).");

                // Cross-region detection and auto-suggestion
                CheckCrossRegionAndSuggestCountryCode();

                // The fingerprint drives model identification at flash time. A null value makes
                // CreateRomModel fall back to the folder path for the model name.
                _firmwareFingerprint = EvritraFirmwareGuard.ExtractFingerprint(_romPackage.ImagesFolder, _paths.AvbToolPath);
                AppendLog(_firmwareFingerprint == null
                    ? "[Flash] Unable to read AVB fingerprint from ROM."
                    : $"[Flash] Firmware fingerprint: {_firmwareFingerprint}");
                // Reads the AVB rollback index of each image for information only. Nothing here
                // blocks or alters a later flash.
                foreach (var image in new[] { "boot.img", "vbmeta_system.img" })
                {
                    var p = Path.Combine(_romPackage.ImagesFolder, image);
                    if (!File.Exists(p))
                    {
                        AppendLog($"[ARB] {image} is absent from ROM; rollback index skipped.");
                        continue;
                    }
                    try
                    {
                        // ArgumentList quotes each argument separately, so an images folder
                        // containing spaces still reaches the tool as one path.
                        var avbInfo = new ProcessStartInfo(_paths.AvbToolPath)
                        {
                            ArgumentList = { "info_image", "--image", p },
                            UseShellExecute = false, CreateNoWindow = true,
                            RedirectStandardOutput = true, RedirectStandardError = true
                        };
                        using var process = Process.Start(avbInfo);
                        if (process == null)
                        {
                            continue;
                        }
                        // Both streams are drained concurrently before waiting; reading them one
                        // after another could stall if the tool filled the other pipe first.
                        var stdout = process.StandardOutput.ReadToEndAsync();
                        var stderr = process.StandardError.ReadToEndAsync();
                        // Waits up to two minutes for the tool to exit. The output is then taken
                        // from the stdout read.
                        process.WaitForExit(120_000);
                        var output = stdout.Result;
                        _ = stderr.Result;
                        // Takes the first "Rollback Index:" line, so output containing "Rollback
                        // Index:    3" logs index 3.
                        var match = System.Text.RegularExpressions.Regex.Match(output, @"Rollback Index:\s+(\d+)");
                        AppendLog(match.Success ? $"[ARB] {image} rollback index: {match.Groups[1].Value}" : $"[ARB] {image}: unavailable rollback index.");
                    }
                    catch (Exception ex) { AppendLog($"[ARB] {image}: AVB read error: {ex.Message}"); }
                }

                // The first number counts every partition entry; the second counts only those
                // whose image file was found.
                AppendLog($"[ROM] Successfully loaded {_partitions.Count} partitions (Images found: {_partitions.Count(p => p.FirmwareExists)}).");
            }
            catch (Exception ex)
            {
                // An exception after Load returned leaves the new package loaded and keeps
                // whatever steps had already run, such as the refilled list or region badge.
                AppendLog($"[ROM Error] Failed to load ROM: {ex.Message}");
            }
        }

        /// <summary>
        /// Only IsSelected changes matter; other property changes do not affect the count.
        /// </summary>
        private void PartitionEntry_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PartitionEntry.IsSelected))
            {
                UpdatePartitionCount();
            }
        }

        /// <summary>
        /// Refresh re-runs FilterPartition over every entry against the new text.
        /// </summary>
        private void PartitionSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _partitionView.Refresh();
        }

        /// <summary>
        /// An empty or whitespace query shows every entry. Otherwise a case-insensitive substring
        /// of either the partition name or the image name keeps the row, so "boot" matches both
        /// "boot_a" and "init_boot".
        /// </summary>
        private bool FilterPartition(object obj)
        {
            if (obj is not PartitionEntry p) return false;
            var query = PartitionSearchTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(query)) return true;
            return p.PartitionName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                   p.FirmwareName.Contains(query, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The header checkbox applies to every partition, including rows hidden by the current
        /// search filter.
        /// </summary>
        private void HeaderSelectAll_Click(object sender, RoutedEventArgs e)
        {
            var state = SelectAllCheckBox.IsChecked == true;
            foreach (var item in _partitions)
            {
                // Entries without an image name, or with "-", are always left unselected, whatever
                // the header state.
                if (!string.IsNullOrWhiteSpace(item.FirmwareName) && item.FirmwareName != "-")
                {
                    // Never auto-tick protected partitions — those carry the device's calibration,
                    // IMEI and per-unit keys. Flashing one over a working unit, or the wrong unit,
                    // turns it permanently unusable. The user can still tick one individually.
                    item.IsSelected = state && !IsProtectedPartition(item.PartitionName);
                }
                else
                {
                    item.IsSelected = false;
                }
            }
            UpdatePartitionCount();
        }

        /// <summary>
        /// Counts only entries with an image name other than "-". With 40 such entries and the two
        /// protected ones left unticked by Select All, the text reads "38 / 40 flashable selected"
        /// and the header unchecks itself.
        /// </summary>
        private void UpdatePartitionCount()
        {
            var flashable = _partitions.Where(p => !string.IsNullOrWhiteSpace(p.FirmwareName) && p.FirmwareName != "-").ToList();
            var total = flashable.Count;
            var selected = flashable.Count(p => p.IsSelected);
            PartitionCountText.Text = $"{selected} / {total} flashable selected";
            if (SelectAllCheckBox != null)
            {
                // The header is checked only when every flashable entry is selected; with zero
                // flashable entries it stays unchecked.
                SelectAllCheckBox.IsChecked = total > 0 && selected == total;
            }
        }

        /// <summary>
        /// Index 1 is the cross-region target. Picking it turns on data wipe and region edit and
        /// proposes a country code from the device region, overriding any code already chosen.
        /// </summary>
        private void FlashTargetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FlashTargetComboBox == null) return;

            // Returning to the same-region target only logs; wipe, region edit and country code
            // stay as the cross-region choice left them.
            if (FlashTargetComboBox.SelectedIndex == 1)
            {
                // Switching to Low Security (Cross-Region) Mode
                if (WipeUserDataCheckBox != null) WipeUserDataCheckBox.IsChecked = true;
                if (RegionEditCheckBox != null) RegionEditCheckBox.IsChecked = true;

                // Suggest matching country code to avoid OTA packet bootloop
                if (_selectedDeviceRegion == "PRC")
                {
                    SelectCountryCode("US"); // PRC device flashing Global ROM -> US
                }
                else
                {
                    SelectCountryCode("CN"); // ROW device flashing PRC ROM -> CN
                }
                AppendLog("[Flash] Target: Install Firmware From Another Region. Auto-selected Wipe Data and Region Edit.");
            }
            else
            {
                AppendLog("[Flash] Target: Install Firmware From Same Region.");
            }
        }

        /// <summary>
        /// Selects the first item whose code matches, ignoring case. An unknown code leaves the
        /// current selection untouched.
        /// </summary>
        private void SelectCountryCode(string targetCode)
        {
            if (CountryCodeComboBox == null) return;
            for (int i = 0; i < CountryCodeComboBox.Items.Count; i++)
            {
                if (CountryCodeComboBox.Items[i] is CountryCodeItem item && item.Code.Equals(targetCode, StringComparison.OrdinalIgnoreCase))
                {
                    CountryCodeComboBox.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Index 1 means ROW; every other index, including no selection, means PRC.
        /// </summary>
        private void DeviceRegionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DeviceRegionComboBox == null) return;
            _selectedDeviceRegion = DeviceRegionComboBox.SelectedIndex == 1 ? "ROW" : "PRC";
            AppendLog($"[Region] Device Hardware Region set to: {_selectedDeviceRegion}.");

            // Re-evaluate cross-region status & auto-suggested code whenever device hardware region changes
            CheckCrossRegionAndSuggestCountryCode();
        }

        /// <summary>
        /// Compares the ROM region read from vendor_boot with the device region chosen by the user.
        /// When they differ it proposes US for a PRC device and CN for a ROW device.
        /// </summary>
        private void CheckCrossRegionAndSuggestCountryCode()
        {
            // Nothing is suggested while the ROM region is unknown, since there is nothing to
            // compare against.
            if (_romRegion == null || CountryCodeComboBox == null) return;

            // A ROM region of PRC or CN counts as China; any other value counts as global. So a
            // PRC device with a ROW ROM gives false against true, a mismatch, and suggests US.
            bool isRomPrc = _romRegion.Equals("PRC", StringComparison.OrdinalIgnoreCase) ||
                            _romRegion.Equals("CN", StringComparison.OrdinalIgnoreCase);
            bool isDevicePrc = (_selectedDeviceRegion == "PRC");

            if (isRomPrc == isDevicePrc)
            {
                // Same region, no cross-region risk
                return;
            }

            // CROSS-REGION DETECTED: device hardware differs from ROM region
            var suggestedCode = _selectedDeviceRegion == "PRC" ? "US" : "CN"; // cross pair

            // No selection counts as KEEP, so an empty combo box also receives the suggestion. Any
            // other chosen code is left in place and only logged.
            var currentCode = CountryCodeComboBox.SelectedItem is CountryCodeItem item ? item.Code : "KEEP";
            if (currentCode == "KEEP")
            {
                // Auto-select the cross-region suggestion
                for (int i = 0; i < CountryCodeComboBox.Items.Count; i++)
                {
                    if (CountryCodeComboBox.Items[i] is CountryCodeItem cItem && 
                        cItem.Code.Equals(suggestedCode, StringComparison.OrdinalIgnoreCase))
                    {
                        CountryCodeComboBox.SelectedIndex = i;
                        break;
                    }
                }
                AppendLog($"[Region] ⚠️ CROSS-REGION DETECTED: {_selectedDeviceRegion} device + {_romRegion} ROM.");
                AppendLog($"[Region] Auto-selected country code: {suggestedCode} to prevent bootloop. Change in dropdown if needed.");
            }
            else
            {
                AppendLog($"[Region] ⚠️ Cross-region flash detected ({_selectedDeviceRegion} device + {_romRegion} ROM). Country code already set to: {currentCode}.");
            }
        }

        // Never auto-select partitions that hold the device's calibration / IMEI / baseband — flashing a
        // wrong (or a mismatched-unit) copy of these turns a working tablet permanently unusable.
        private static bool IsProtectedPartition(string name) => name.Trim().ToLowerInvariant() is
            "persist" or "modemst" or "persistbak" or "fsg" or "fsc" or "frp" or "oem" or "modemst1" or "modemst2" or "keystore";

        /// <summary>
        /// Flash sequence: validate ROM, selection and model, wait for a stable 9008 port, confirm
        /// with the user, re-check the port, then call the flash service. Each exit before the
        /// service call leaves the device untouched.
        /// </summary>
        private async void StartFlash_Click(object sender, RoutedEventArgs e)
        {
            // The typed port text is passed to the port search and is replaced by the stable port
            // found there.
            var port = PortComboBox.Text.Trim();
            // Either flag means a wait or a flash is already in progress, so a second click is
            // ignored.
            if (_isFlashing || _portWaitCts is not null)
            {
                return;
            }
            if (_romPackage == null || _partitions.Count == 0)
            {
                MessageBox.Show("Select a valid ROM firmware folder before flashing.", "ROM Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only ticked entries whose image file exists are flashed; a ticked row with a missing
            // image is silently left out.
            var selected = _partitions.Where(p => p.IsSelected && p.FirmwareExists).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("No partitions selected for flashing.", "No Partitions Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The model check runs before the port wait, so a ROM without a usable loader fails at
            // once instead of after the device is connected.
            var model = CreateRomModel(_romPackage.ImagesFolder, _firmwareFingerprint, LoaderTextBox.Text.Trim());
            if (model is null)
            {
                AppendLog("[Flash] Unable to identify model from fingerprint; stopping to prevent a wrong flash.");
                MessageBox.Show("Unable to identify model from firmware. Safe flashing is unavailable.", "Unknown Model", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Clearing the step map first lets the sticky Success and Failed states of the
            // previous run be overwritten.
            ResetFlashPipeline();
            SetFlashStep(1, FlashStepState.Running, "Waiting 9008");
            // The token source lives only for the wait; the field points to it so STOP can cancel
            // the delay and the next poll.
            using var portWaitCts = new CancellationTokenSource();
            _portWaitCts = portWaitCts;
            try
            {
                StartEdlButton.IsEnabled = false;
                AppendLog($"[EDL] Waiting for 9008 port ({port}). Auto requires exactly one port; press STOP to cancel.");
                string? stablePort = null;
                // A port is accepted only after two consecutive polls one second apart return the
                // same non-null value. For example COM5 then COM5 is accepted, while COM5 then
                // null starts over.
                while (true)
                {
                    // Cancellation is checked around the background search so a STOP during the
                    // search ends the wait without another poll.
                    _portWaitCts.Token.ThrowIfCancellationRequested();
                    var candidate = await Task.Run(() => EvritraDeviceService.FindQualcomm9008Port(port));
                    _portWaitCts.Token.ThrowIfCancellationRequested();
                    if (candidate is not null && candidate == stablePort)
                    {
                        port = candidate;
                        AppendLog($"[EDL] Stable port: {port}. Awaiting flash confirmation.");
                        break;
                    }
                    stablePort = candidate;
                    await Task.Delay(1000, _portWaitCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                SetFlashStep(1, FlashStepState.Failed, "Cancelled");
                AppendLog("[EDL] Port wait cancelled; no loader sent and no device write performed.");
                return;
            }
            finally
            {
                // Runs on every exit from the wait, including cancellation, so the Start button
                // and the field are always restored.
                _portWaitCts = null;
                StartEdlButton.IsEnabled = true;
            }
            // Step 2 stays Running while the confirmation dialog is shown.
            SetFlashStep(1, FlashStepState.Success, port); SetFlashStep(2, FlashStepState.Running, "Checking Model");
            // No selection is displayed the same way as KEEP.
            var countryCodeItem = CountryCodeComboBox.SelectedItem as CountryCodeItem;
            var countryDisplay = countryCodeItem != null
                ? (countryCodeItem.Code == "KEEP" ? "Do not change (Keep Current Code)" : $"{countryCodeItem.Code} - {countryCodeItem.Name}")
                : "Do not change (Keep Current Code)";

            // Cross-region validation: warn if ROM != device region and country code is "KEEP"
            string crossRegionWarning = "";
            // Builds an extra warning for the dialog only; nothing here blocks the flash, even
            // when the code is KEEP.
            if (_romRegion != null)
            {
                bool isRomPrc = _romRegion.Equals("PRC", StringComparison.OrdinalIgnoreCase) ||
                                _romRegion.Equals("CN", StringComparison.OrdinalIgnoreCase);
                bool isDevicePrc = (_selectedDeviceRegion == "PRC");

                if (isRomPrc != isDevicePrc)
                {
                    var currentCode = CountryCodeComboBox.SelectedItem is CountryCodeItem item ? item.Code : "KEEP";
                    if (currentCode == "KEEP")
                    {
                        crossRegionWarning = $"\n\n⚠️ WARNING: Cross-region flash detected but country code is set to KEEP.\nThis will likely cause bootloop! Select a country code above before flashing.";
                    }
                    else
                    {
                        crossRegionWarning = $"\n\n⚠️ Cross-region flash: {_selectedDeviceRegion} device → {_romRegion} ROM. Country code will be patched to {currentCode}.";
                    }
                }
            }

            // The Flash Target line reflects only the target combo box, independent of the
            // detected region mismatch above.
            var isCrossRegion = FlashTargetComboBox?.SelectedIndex == 1;
            var confirm = MessageBox.Show(
                $"================ [Flash Configuration] ================\n" +
                $"Target Model: {model.DisplayName}\n" +
                $"Device Region: {_selectedDeviceRegion}\n" +
                $"Flash Target: {(isCrossRegion ? "Install Firmware From Another Region (Cross)" : "Install Firmware From Same Region")}\n" +
                $"Data Mode: {(WipeUserDataCheckBox.IsChecked == true ? "WIPE (Clean Install)" : "KEEP DATA")}\n" +
                $"Region Edit: {(RegionEditCheckBox.IsChecked == true ? "YES (efisp / vendor_boot patch)" : "NO")}\n" +
                $"Bypass Rollback: {(RollbackBypassCheckBox.IsChecked == true ? "ON" : "OFF")}\n" +
                $"Country Code: {countryDisplay}\n" +
                $"Protect Persist: {(ProtectPersistCheckBox.IsChecked == true ? "YES" : "NO")}\n" +
                $"ROM Directory: {_romPackage.ImagesFolder}\n" +
                $"Partitions To Write: {selected.Count}\n" +
                $"=======================================================\n\n" +
                $"EDL 9008 flashing writes directly to raw UFS/eMMC storage." +
                crossRegionWarning +
                $"\n\nDo you want to proceed with flashing?",
                "Confirm Before Flashing", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Warning);

            // Any answer other than Yes sets step 2 back to Idle; the port and ROM state are kept
            // for another attempt.
            if (confirm != MessageBoxResult.Yes)
            {
                SetFlashStep(2, FlashStepState.Idle, "Cancelled");
                AppendLog("[Flash] User cancelled at confirmation.");
                return;
            }

            SetFlashStep(2, FlashStepState.Success, model.DisplayName);
            SetFlashStep(3, FlashStepState.Running, "Preparing");
            SetFlashStep(4, FlashStepState.Pending, "Pending");
            SetFlashStep(5, FlashStepState.Pending, "Pending");
            // From here the guard in the first lines blocks re-entry until the finally block.
            _isFlashing = true;
            StartEdlButton.IsEnabled = false;

            try
            {
                // Re-check the port immediately before the loader opens the COM port. The original
                // Auto/Sahara probe already observed one target; without this check Firehose can
                // reconnect to whatever device is present by the time setup starts.
                if (EvritraDeviceService.FindQualcomm9008Port(port) != port)
                {
                    // Returning inside the try still runs the finally block, so the flag and the
                    // button are restored.
                    SetFlashStep(1, FlashStepState.Failed, "Lost Port");
                    AppendLog("[EDL] Port disappeared after confirmation. Stopped; press Start Flash to wait again.");
                    return;
                }

                // KEEP or no selection passes null, which the service receives as no country-code
                // change.
                var ccSelectedItem = CountryCodeComboBox.SelectedItem as CountryCodeItem;
                string? ccSelected = ccSelectedItem != null && ccSelectedItem.Code != "KEEP" ? ccSelectedItem.Code : null;

                // The partial argument is true when fewer images are selected than exist; with 40
                // existing images and 38 selected it is true. Checkbox values are read now, so
                // changes made during the flash have no effect on this run.
                var success = await _flashService.FlashPackageAsync(
                    port,
                    _romPackage,
                    selected,
                    model,
                    LoaderTextBox.Text.Trim(),
                    selected.Count < _partitions.Count(p => p.FirmwareExists),
                    ProtectPersistCheckBox.IsChecked == true,
                    WipeUserDataCheckBox.IsChecked == true,
                    ActiveSlotACheckBox.IsChecked == true,
                    AutoRebootCheckBox.IsChecked == true,
                    _paths,
                    AppendLog,
                    ccSelected,
                    _romRegion,
                    _selectedDeviceRegion,
                    FlashTargetComboBox?.SelectedIndex == 1,
                    RegionEditCheckBox?.IsChecked == true,
                    RollbackBypassCheckBox?.IsChecked == true);

                if (success)
                {
                    // Steps already marked Success by progress events stay as they are; a step
                    // already Failed by STOP is not overwritten either.
                    SetFlashStep(3, FlashStepState.Success, "Loaded"); SetFlashStep(4, FlashStepState.Success, "Done"); SetFlashStep(5, FlashStepState.Success, AutoRebootCheckBox.IsChecked == true ? "Rebooted" : "Complete");
                    MessageBox.Show("Firmware flash completed. Device is rebooting.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetFlashStep(4, FlashStepState.Failed, "Failed"); SetFlashStep(5, FlashStepState.Failed, "Aborted");
                    MessageBox.Show("Firmware flash failed or was stopped. Review the detailed log.", "Firmware Flash Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // An exception from the service marks only step 4; steps already set keep their
                // state.
                SetFlashStep(4, FlashStepState.Failed, "Error");
                AppendLog($"[Flash Error] {ex.Message}");
                MessageBox.Show($"Error: {ex.Message}", "Flash Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isFlashing = false;
                StartEdlButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Pipeline step states. Success and Failed are final until the pipeline is reset.
        /// </summary>
        private enum FlashStepState
        {
            Idle,
            Pending,
            Running,
            Success,
            Failed
        }

        /// <summary>
        /// Ignores the change when the step is already Success or Failed, so the first final
        /// outcome of a step wins within a run.
        /// </summary>
        private void SetFlashStep(int step, FlashStepState state, string? text = null)
        {
            if (_stepStates.TryGetValue(step, out var current) && current is FlashStepState.Success or FlashStepState.Failed)
                return;
            _stepStates[step] = state;
        }

        /// <summary>
        /// Called at the start of each flash so every step can change state again.
        /// </summary>
        private void ResetFlashPipeline() => _stepStates.Clear();

        /// <summary>
        /// Builds the model record passed to the flash service, taking the name from the
        /// fingerprint or the folder path, the loader from the loader box or the ROM, and other
        /// settings from the known-model table. It returns null only when no loader can be found.
        /// </summary>
        private EvritraDeviceModelItem? CreateRomModel(string imagesFolder, string? fingerprint, string loaderText)
        {
            // Unified parsing: handles TB322FC (internal China) and TB322FU (global) variants
            string modelName = "AUTO";
            if (!string.IsNullOrWhiteSpace(fingerprint))
            {
                // evritra/TB322FC_CN:15/AP3A.240905.015.A2/TB322FC_CN_OPEN_USER_Q00230_1_ZUXOS_2.5.24.043_ST_260121/18:user/release-keys
                // Extracts "TB322FC" (final CN / GLOBAL label will be resolved after region detection)
                var match = System.Text.RegularExpressions.Regex.Match(fingerprint, @"(?:^|[/_])(?<model>[A-Z]{2,}[0-9]{3,}[A-Z0-9]*)[/_:]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    // With IgnoreCase a lower-case fingerprint still matches; the name is
                    // upper-cased so it compares with the model table keys.
                    modelName = match.Groups["model"].Value.ToUpperInvariant();
                }
            }
            else
            {
                // Fallback: try to read model from the ROM folder path itself (e.g. .../Evritra/TB322FC_CN/images)
                var folderMatch = System.Text.RegularExpressions.Regex.Match(imagesFolder, @"(?<model>TB-?[0-9]{3,}[A-Z0-9]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (folderMatch.Success)
                {
                    modelName = folderMatch.Groups["model"].Value.ToUpperInvariant().Replace("-", "");
                }
            }

            // Loader: use the file the user explicitly selected first; otherwise prefer a
            // "ddr" Firehose loader from the ROM, then a Sahara manifest.
            var loader = !string.IsNullOrWhiteSpace(loaderText) && File.Exists(loaderText)
                ? Path.GetFileName(loaderText)
                : (Directory.EnumerateFiles(imagesFolder, "*firehose*", SearchOption.AllDirectories)
                       .Where(f => f.EndsWith(".elf", StringComparison.OrdinalIgnoreCase)
                                || f.EndsWith(".mbn", StringComparison.OrdinalIgnoreCase))
                       .OrderBy(f => Path.GetFileName(f).Contains("ddr", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                       .Select(Path.GetFileName)
                       .FirstOrDefault()
                   ?? (File.Exists(Path.Combine(imagesFolder, "qsahara_device_programmer.xml"))
                    || File.Exists(Path.Combine(imagesFolder, "qsahara_device_programmer.x")) ? "qsahara_device_programmer.xml" : null));
            // Only a file name leaves this method; the flash service gets the full loader path
            // from the box separately. The manifest check looks directly in the images folder, and
            // a .x manifest is still reported as the .xml name.
            if (loader is null)
            {
                return null;
            }

            // Index 0 or no selection gives ufs; only index 1 gives emmc.
            string storageType = StorageTypeComboBox.SelectedIndex switch
            {
                0 => "ufs",
                1 => "emmc",
                _ => "ufs"
            };

            // An unknown name, including AUTO, finds no entry, so the record gets an empty country
            // partition, the non-8Gen3 flag and no region strategy.
            var knownModel = EvritraDeviceModelItem.SupportedModels
                .FirstOrDefault(m => m.Key.Equals(modelName, StringComparison.OrdinalIgnoreCase));

            return new EvritraDeviceModelItem(
                modelName,
                fingerprint ?? modelName,
                modelName,
                storageType,
                knownModel?.CountryPartition ?? "",
                loader,
                knownModel?.IsSnapdragon8Gen3 ?? false,
                knownModel?.RegionStrategy ?? RegionConvertStrategy.None);
        }

        /// <summary>
        /// Cancels a pending port wait, then asks the service to stop a running flash. Both calls
        /// are harmless when nothing is running.
        /// </summary>
        private void StopFlash_Click(object sender, RoutedEventArgs e)
        {
            _portWaitCts?.Cancel();
            AppendLog("[EDL] Flash cancellation requested...");
            // These marks are sticky, so a flash that ends later cannot show steps 4 and 5 as
            // successful in this run.
            SetFlashStep(4, FlashStepState.Failed, "Stopped"); SetFlashStep(5, FlashStepState.Failed, "Aborted");
            _flashService.RequestStop();
        }

        /// <summary>
        /// Nothing is sent unless the user confirms the data-wipe warning.
        /// </summary>
        private async void UnlockBootloader_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Unlocking Bootloader will WIPE ALL DATA on the tablet! Are you sure you want to proceed?",
                "Unlock Bootloader Warning",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            AppendLog("[Bootloader] Sending bootloader unlock command...");
            bool success = await EvritraDeviceService.FastbootUnlockBootloaderAsync(AppendLog);
            if (success)
            {
                AppendLog("[Bootloader] ✅ Unlock command completed. Confirm on the device screen.");
            }
            else
            {
                AppendLog("[Bootloader] ❌ Bootloader unlock failed.");
            }
        }

        /// <summary>
        /// Nothing is sent unless the user confirms; the warning about stock images is
        /// informational only.
        /// </summary>
        private async void LockBootloader_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Locking the bootloader requires original stock firmware with unmodified boot/vbmeta. Are you sure?",
                "Bootloader Lock",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            AppendLog("[Bootloader] Sending bootloader lock command...");
            bool success = await EvritraDeviceService.FastbootLockBootloaderAsync(AppendLog);
            if (success)
            {
                AppendLog("[Bootloader] ✅ Bootloader lock completed!");
            }
            else
            {
                AppendLog("[Bootloader] ❌ Bootloader lock failed.");
            }
        }

        /// <summary>
        /// All output is reported through AppendLog by the service.
        /// </summary>
        private async void GetVarAll_Click(object sender, RoutedEventArgs e)
        {
            await EvritraDeviceService.FastbootGetVarAllAsync(AppendLog);
        }

        /// <summary>
        /// Runs fastboot directly instead of through the device service, and logs whatever the tool
        /// printed.
        /// </summary>
        private async void SetActiveSlotFastboot_Click(object sender, RoutedEventArgs e)
        {
            var fastbootPath = EvritraPathService.GetFastbootPath();
            AppendLog("[Fastboot] Switching active slot...");

            // "other" makes fastboot switch to whichever slot is not currently active, so two runs
            // return to the original slot.
            var psi = new ProcessStartInfo
            {
                FileName = fastbootPath,
                Arguments = "--set-active=other",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            try
            {
                using var proc = Process.Start(psi);
                if (proc != null)
                {
                    // Both streams are read to the end before waiting for exit, and both are
                    // logged afterwards.
                    string stdout = await proc.StandardOutput.ReadToEndAsync();
                    string stderr = await proc.StandardError.ReadToEndAsync();
                    await proc.WaitForExitAsync();

                    AppendLog(stdout.Trim());
                    if (!string.IsNullOrWhiteSpace(stderr)) AppendLog(stderr.Trim());
                    AppendLog("[Fastboot] Slot A/B switch completed.");
                }
            }
            catch (Exception ex)
            {
                AppendLog($"[Fastboot Error] {ex.Message}");
            }
        }

        private void BrowseFbImg_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select image to flash via Fastboot (.img)",
                Filter = "Disk Image (*.img)|*.img|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                FbImgPathTextBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// The partition name comes from the editable combo box text, so any typed name is accepted
        /// as long as the image file exists.
        /// </summary>
        private async void FlashFastbootPartition_Click(object sender, RoutedEventArgs e)
        {
            var part = FbPartitionComboBox.Text.Trim();
            var img = FbImgPathTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(part) || !File.Exists(img))
            {
                MessageBox.Show("Select a valid partition and image file.", "Missing Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool success = await EvritraDeviceService.FastbootFlashPartitionAsync(part, img, AppendLog);
            // A failed flash shows no dialog here.
            if (success)
            {
                MessageBox.Show($"Successfully flashed partition {part} qua Fastboot!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Highlights the chosen family card, refills the provider list and sets the package name
        /// used for unrooting. An unknown family leaves every card inactive and the provider list
        /// empty.
        /// </summary>
        private void SelectRootFamily(string family)
        {
            _selectedRootFamily = family;

            // The brushes come from window or application resources; a missing key makes
            // FindResource throw.
            var strokeBrush = (SolidColorBrush)FindResource("Stroke");
            var accentBrush = (SolidColorBrush)FindResource("CyanHover");
            var activeBg = new SolidColorBrush(Color.FromRgb(20, 35, 58));
            var inactiveBg = (SolidColorBrush)FindResource("Surface2");

            RootCardMagisk.BorderBrush = strokeBrush;
            RootCardKernelSU.BorderBrush = strokeBrush;
            RootCardAPatch.BorderBrush = strokeBrush;
            RootCardSKRoot.BorderBrush = strokeBrush;

            RootCardMagisk.Background = inactiveBg;
            RootCardKernelSU.Background = inactiveBg;
            RootCardAPatch.Background = inactiveBg;
            RootCardSKRoot.Background = inactiveBg;

            // Clearing the items raises SelectionChanged with no selected item;
            // FetchReleaseForCurrentFamily returns early in that case.
            RootProviderComboBox.Items.Clear();

            switch (family)
            {
                case "Magisk":
                    RootCardMagisk.BorderBrush = accentBrush;
                    RootCardMagisk.Background = activeBg;
                    RootProviderComboBox.Items.Add("Magisk Official (topjohnwu)");
                    RootProviderComboBox.Items.Add("Kitsune Mask (Magisk Delta - HuskyDG)");
                    RootProviderComboBox.Items.Add("Magisk Alpha (vvb2060)");
                    RootProviderComboBox.SelectedIndex = 0;
                    UnrootPkgTextBox.Text = "com.topjohnwu.magisk";
                    AppendLog("[Root] Selected provider: 🎭 Magisk Variants (Classic ramdisk injection).");
                    break;

                case "KernelSU":
                    RootCardKernelSU.BorderBrush = accentBrush;
                    RootCardKernelSU.Background = activeBg;
                    RootProviderComboBox.Items.Add("KernelSU Official (tiann)");
                    RootProviderComboBox.Items.Add("KernelSU-Next (rifsxd)");
                    RootProviderComboBox.Items.Add("SukiSU (KernelSU LKM variant)");
                    RootProviderComboBox.SelectedIndex = 0;
                    UnrootPkgTextBox.Text = "me.weishu.kernelsu";
                    AppendLog("[Root] Selected provider: ⏹️ KernelSU Variants (LKM or GKI kernel hook - Recommended for Y700).");
                    break;

                case "APatch":
                    RootCardAPatch.BorderBrush = accentBrush;
                    RootCardAPatch.Background = activeBg;
                    RootProviderComboBox.Items.Add("APatch Official (bmax121)");
                    RootProviderComboBox.Items.Add("FolkPatch (KernelPatch variant)");
                    RootProviderComboBox.SelectedIndex = 0;
                    UnrootPkgTextBox.Text = "org.bmax.apatch";
                    AppendLog("[Root] Selected provider: 🤖 APatch Variants (KernelPatch with APM/KPM modules).");
                    break;

                case "SKRoot":
                    RootCardSKRoot.BorderBrush = accentBrush;
                    RootCardSKRoot.Background = activeBg;
                    RootProviderComboBox.Items.Add("SKRoot Official (SELinux-preserving stealth)");
                    RootProviderComboBox.SelectedIndex = 0;
                    UnrootPkgTextBox.Text = "com.skroot.manager";
                    AppendLog("[Root] Selected provider: 🛡️ SKRoot (SELinux-preserving stealth mode).");
                    break;
            }

            FetchReleaseForCurrentFamily();
        }

        private void RootCardMagisk_Click(object sender, MouseButtonEventArgs e) => SelectRootFamily("Magisk");
        private void RootCardKernelSU_Click(object sender, MouseButtonEventArgs e) => SelectRootFamily("KernelSU");
        private void RootCardAPatch_Click(object sender, MouseButtonEventArgs e) => SelectRootFamily("APatch");
        private void RootCardSKRoot_Click(object sender, MouseButtonEventArgs e) => SelectRootFamily("SKRoot");

        private void RootProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FetchReleaseForCurrentFamily();
        }

        /// <summary>
        /// Maps the family and provider text to a release source and, when a release is found,
        /// shows its tag, asset and size and enables the download button.
        /// </summary>
        private async void FetchReleaseForCurrentFamily()
        {
            // Nothing is fetched until a provider string is selected.
            if (RootProviderComboBox.SelectedItem is not string selected) return;

            string repoUrl;
            // Providers are told apart by substrings of their display text. In the first family,
            // text containing "Delta" or "Kitsune" picks the first source, "Alpha" the second and
            // anything else the third. In the second family, only text containing "Next" leaves
            // the default source.
            switch (_selectedRootFamily)
            {
                case "Magisk":
                    repoUrl = selected.Contains("Delta") || selected.Contains("Kitsune") ? "HuskyDG/magisk-files" :
                              selected.Contains("Alpha") ? "vvb2060/Magisk" : "topjohnwu/Magisk";
                    break;
                case "KernelSU":
                    repoUrl = selected.Contains("Next") ? "rifsxd/KernelSU-Next" : "tiann/KernelSU";
                    break;
                case "APatch":
                    repoUrl = "bmax121/APatch";
                    break;
                case "SKRoot":
                    repoUrl = "skroot/skroot";
                    break;
                default:
                    repoUrl = "tiann/KernelSU";
                    break;
            }

            // The selected text serves as both name and display text; the other values are fixed
            // for every provider.
            var provider = new RootProviderItem(selected, selected, repoUrl, "com.root.manager", "init_boot", selected);
            var release = await EvritraRootService.FetchLatestReleaseAsync(provider, AppendLog);
            // When no release is found, the card keeps showing the previous release and
            // _currentRootRelease keeps its earlier value.
            if (release is not null)
            {
                _currentRootRelease = release;
                RootAssetCard.Visibility = Visibility.Visible;
                RootReleaseTagText.Text = $"Latest release: {release.TagName} ({release.Name})";
                // Bytes are shown in binary megabytes with one decimal; 12,582,912 bytes reads
                // "12.0 MB".
                RootAssetSizeText.Text = $"Manager file: {release.AssetName} ({release.AssetSizeBytes / (1024.0 * 1024.0):0.0} MB)";
                RootDownloadStatusText.Text = "Ready to download";
                DownloadRootAssetButton.IsEnabled = true;
            }
        }

        private async void DownloadRootAsset_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until a release lookup has succeeded.
            if (_currentRootRelease is null) return;

            var cacheDir = EvritraRootService.GetRootCacheDirectory();
            var targetFile = Path.Combine(cacheDir, _currentRootRelease.AssetName);

            // Each click creates a new source; Cancel acts on the most recent one.
            _rootDownloadCts = new CancellationTokenSource();
            DownloadRootAssetButton.IsEnabled = false;
            CancelRootDownloadButton.IsEnabled = true;

            // Progress<T> created on the UI thread posts its callback back to that thread, so the
            // bar can be updated directly.
            var progress = new Progress<DownloadProgressReport>(r =>
            {
                RootDownloadProgressBar.Value = r.Percentage;
                RootDownloadStatusText.Text = $"Downloading: {r.Percentage:0}% ({r.SpeedMegaBytesPerSecond:0.0} MB/s)";
            });

            var success = await EvritraRootService.DownloadAssetAsync(_currentRootRelease.AssetDownloadUrl, targetFile, progress, _rootDownloadCts.Token, AppendLog);

            DownloadRootAssetButton.IsEnabled = true;
            CancelRootDownloadButton.IsEnabled = false;

            // On failure or cancellation the previous APK path is kept and the status text stays
            // as the last progress report left it.
            if (success)
            {
                _downloadedRootAssetPath = targetFile;
                RootDownloadStatusText.Text = "Manager APK downloaded.";
                AppendLog($"[Root Download] Manager file saved to: {targetFile}");
            }
        }

        private void CancelRootDownload_Click(object sender, RoutedEventArgs e)
        {
            _rootDownloadCts?.Cancel();
        }

        private void BrowsePatchedImg_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select patched boot or init_boot image (.img)",
                Filter = "Boot Image (*.img)|*.img|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                PatchedImgPathTextBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Flashes a root image to the chosen partition. It can first auto-patch the image, and it
        /// installs the manager APK over ADB afterwards when asked.
        /// </summary>
        private async void FlashRootBoot_Click(object sender, RoutedEventArgs e)
        {
            var imgPath = PatchedImgPathTextBox.Text.Trim();

            // If no usable image was selected, fall back to the init_boot.img of the
            // currently loaded ROM package.
            if (string.IsNullOrWhiteSpace(imgPath) || !File.Exists(imgPath))
            {
                // The fallback applies only when no existing image was chosen and the loaded
                // package contains init_boot.img.
                if (_romPackage != null && Directory.Exists(_romPackage.ImagesFolder))
                {
                    var autoInit = Path.Combine(_romPackage.ImagesFolder, "init_boot.img");
                    if (File.Exists(autoInit))
                    {
                        imgPath = autoInit;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(imgPath) || !File.Exists(imgPath))
            {
                MessageBox.Show("Select a patched init_boot.img or boot.img to flash.", "Boot Image Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The first word of the chosen item's text is the partition name; an item like "boot
            // (...)" gives "boot". No selection gives init_boot.
            var selectedContent = RootTargetPartComboBox.SelectedItem as ComboBoxItem;
            var targetPart = selectedContent?.Content.ToString()?.Split(' ')[0] ?? "init_boot";
            var dualSlot = RootDualSlotCheckBox.IsChecked ?? false;
            var autoPatch = RootAutoPatchCheckBox.IsChecked ?? false;

            // Auto-patching replaces imgPath with the patched output. When patching is unavailable
            // or the family has no patch support, the selected image is flashed unchanged.
            if (autoPatch)
            {
                // The fourth family maps to null, which is logged and then skipped.
                var family = _selectedRootFamily switch { "Magisk" => "magisk", "KernelSU" => "ksu", "APatch" => "apatch", _ => null };
                if (family == null)
                {
                    AppendLog($"[Root] Auto-patch supports Magisk / KernelSU / APatch; '{_selectedRootFamily}' is not supported — flashing the selected image unchanged.");
                }
                else if (!EvritraRootPatchService.IsAvailable)
                {
                    AppendLog("[Root] Auto-patch helper is not available in this build — flashing the selected image unchanged.");
                }
                else
                {
                    // The second '/'-separated segment of the fingerprint, or empty when there is
                    // no fingerprint or fewer than two segments.
                    var sdk = _firmwareFingerprint is { } fp ? fp.Split('/').ElementAtOrDefault(1) ?? "" : "";
                    var vbmetaPath = _romPackage is null ? null : Path.Combine(_romPackage.ImagesFolder, "vbmeta.img");
                    // A unique temp folder per run: the prefix plus the first eight hex digits of
                    // a new GUID.
                    var workDir = Path.Combine(Path.GetTempPath(), "EvritraRootPatch_" + Guid.NewGuid().ToString("N")[..8]);
                    // File.Exists returns false for a null path, so both a missing package and a
                    // missing vbmeta.img pass null.
                    var patch = await EvritraRootPatchService.PatchAsync(
                        family,
                        targetPart,
                        sdk,
                        imgPath,
                        File.Exists(vbmetaPath) ? vbmetaPath : null,
                        workDir,
                        null,
                        null,
                        true,
                        AppendLog);

                    // A failed patch stops here, so an unpatched image is never flashed after the
                    // user asked for patching.
                    if (patch is null)
                    {
                        MessageBox.Show("Root patch failed. Check the log, make sure you picked a STOCK boot/init_boot image, and that the bootloader is unlocked.", "Root Patch Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // A manager APK produced by the patcher replaces any downloaded APK for the
                    // install step below.
                    imgPath = patch.PatchedImage;
                    if (!string.IsNullOrWhiteSpace(patch.ManagerApk) && File.Exists(patch.ManagerApk))
                    {
                        _downloadedRootAssetPath = patch.ManagerApk;
                    }
                }
            }

            AppendLog($"[Root] Preparing to flash Root to partition '{targetPart}' (Dual Slot: {dualSlot})...");

            // The target partition and the dual-slot choice are passed on; the service reports
            // every step through AppendLog.
            var success = await EvritraRootService.FlashRootImageAsync(imgPath, targetPart, dualSlot, AppendLog);
            if (success)
            {
                AppendLog("[Root] ✅ PATCHED BOOT FLASH COMPLETED!");

                // The ADB install runs only after a successful flash and only when an APK path is
                // known.
                if (RootAutoInstallAdbCheckBox.IsChecked == true && !string.IsNullOrWhiteSpace(_downloadedRootAssetPath))
                {
                    AppendLog("[Root] Installing Manager APK via ADB...");
                    await EvritraRootService.InstallRootManagerApkAsync(_downloadedRootAssetPath, AppendLog);
                }

                MessageBox.Show("Root flash completed. Reboot the device to apply.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Root flash failed. Check the Fastboot connection.", "Root Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the last downloaded or patcher-produced APK, and asks for a file only when that
        /// path is missing or gone. Cancelling the dialog installs nothing.
        /// </summary>
        private async void InstallRootAppAdb_Click(object sender, RoutedEventArgs e)
        {
            var apkPath = _downloadedRootAssetPath;
            if (string.IsNullOrWhiteSpace(apkPath) || !File.Exists(apkPath))
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Select Manager APK to install via ADB",
                    Filter = "APK Package (*.apk)|*.apk|All files (*.*)|*.*"
                };
                if (dialog.ShowDialog() == true)
                {
                    apkPath = dialog.FileName;
                }
            }

            if (!string.IsNullOrWhiteSpace(apkPath) && File.Exists(apkPath))
            {
                await EvritraRootService.InstallRootManagerApkAsync(apkPath, AppendLog);
            }
        }

        private void BrowseStockImg_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select stock boot image from ROM (.img)",
                Filter = "Boot Image (*.img)|*.img|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                StockImgPathTextBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Flashes a stock image back to the chosen partition and can uninstall the manager
        /// package.
        /// </summary>
        private async void RestoreStockUnroot_Click(object sender, RoutedEventArgs e)
        {
            var imgPath = StockImgPathTextBox.Text.Trim();
            if (!File.Exists(imgPath))
            {
                MessageBox.Show("Select a stock boot/init_boot image.", "Stock Boot Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedContent = UnrootTargetPartComboBox.SelectedItem as ComboBoxItem;
            // Same first-word parsing as the root flash, with init_boot when nothing is selected.
            var targetPart = selectedContent?.Content.ToString()?.Split(' ')[0] ?? "init_boot";
            var dualSlot = UnrootDualSlotCheckBox.IsChecked ?? false;
            // The package name comes from the text box that SelectRootFamily fills; null means no
            // uninstall.
            var pkgName = UnrootAutoUninstallCheckBox.IsChecked == true ? UnrootPkgTextBox.Text.Trim() : null;

            var success = await EvritraRootService.UnrootDeviceAsync(imgPath, targetPart, pkgName, dualSlot, AppendLog);
            if (success)
            {
                MessageBox.Show("Stock boot restored and root removed successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Runs adb with the given arguments and returns stdout and stderr joined by a newline and
        /// trimmed.
        /// </summary>
        private static async Task<string> RunAdbCommandAsync(string arguments)
        {
            var adbPath = EvritraPathService.GetAdbPath();
            // Failure to find or start adb is reported as a short text result instead of an
            // exception.
            if (!File.Exists(adbPath)) return "adb missing";

            var psi = new ProcessStartInfo
            {
                FileName = adbPath,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var proc = Process.Start(psi);
            if (proc == null) return "process failed";

            string stdout = await proc.StandardOutput.ReadToEndAsync();
            string stderr = await proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();

            // When stderr is empty, the trim removes the joining newline, so only stdout is
            // returned.
            return (stdout + "\n" + stderr).Trim();
        }

        private void AdvConvertRegion_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[Advanced] Open Convert Region (PRC / ROW)...");

            var dialog = new OpenFileDialog
            {
                Title = "Select vendor_boot.img or vbmeta.img for region conversion",
                Filter = "Disk Image (*.img)|*.img|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                AppendLog($"[Advanced] Inspecting partition header {Path.GetFileName(dialog.FileName)}...");
                AppendLog("[Advanced] LTBox region conversion has not run. No success claimed.");
                AppendLog("[Evritra] This feature is not independently implemented; LTBox will not be launched.");
            }
        }

        private void AdvBypassRollback_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[AVB] Open rollback workflow...");

            var dialog = new OpenFileDialog
            {
                Title = "Select vbmeta.img for rollback workflow",
                Filter = "VBMeta Image (*.img)|*.img|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                AppendLog("[AVB] Rollback bypass has not run. No image modifications or success claimed.");
                AppendLog("[Evritra] This feature is not independently implemented; LTBox will not be launched.");
            }
        }

        private void AdvRebuildVbmeta_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[AVB] Open Rebuild vbmeta (--disable-verity --disable-verification)...");

            var dialog = new OpenFileDialog
            {
                Title = "Select original vbmeta.img to rebuild",
                Filter = "VBMeta Image (*.img)|*.img|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                AppendLog("[AVB] VBMeta rebuild has not run. No image generated or success claimed.");
                AppendLog("[Evritra] This feature is not independently implemented; LTBox will not be launched.");
            }
        }

        /// <summary>
        /// The service receives the target mode as a plain string: edl, bootloader, fastbootd,
        /// recovery or system.
        /// </summary>
        private async void RebootEdl_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[Reboot] Sending command to reboot device into EDL 9008...");
            await EvritraDeviceService.RebootDeviceAsync("edl", AppendLog);
        }

        private async void RebootBootloader_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[Reboot] Rebooting to Bootloader / Fastboot...");
            await EvritraDeviceService.RebootDeviceAsync("bootloader", AppendLog);
        }

        private async void RebootFastbootD_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[Reboot] Rebooting to FastbootD...");
            await EvritraDeviceService.RebootDeviceAsync("fastbootd", AppendLog);
        }

        private async void RebootRecovery_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[Reboot] Rebooting to Recovery...");
            await EvritraDeviceService.RebootDeviceAsync("recovery", AppendLog);
        }

        private async void RebootSystem_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[Reboot] Rebooting to System...");
            await EvritraDeviceService.RebootDeviceAsync("system", AppendLog);
        }

        /// <summary>
        /// The installer location comes from the path service located when the window was built.
        /// </summary>
        private void InstallQualcommDriver_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[Driver] Launching Qualcomm 9008 Driver installer...");
            LtboxLauncherService.InstallQualcommDriver(_paths, AppendLog);
        }

        private void InstallEvritraDriver_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[Driver] Launching Evritra USB Driver installer...");
            LtboxLauncherService.InstallEvritraDriver(_paths, AppendLog);
        }

        /// <summary>
        /// Copies the on-screen text, which carries timestamps and display formatting, unlike the
        /// raw suite log.
        /// </summary>
        private void CopyLog_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(LogTextBox.Text);
            AppendLog("[Log] Copied log contents to Clipboard.");
        }

        /// <summary>
        /// Goes through ClearSuiteLog so that suite subscribers are cleared along with the text
        /// box.
        /// </summary>
        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            ClearSuiteLog();
        }
    }
}
