using System.ComponentModel;

namespace ZalnoTo.UI.Models;

/// <summary>
/// One partition of a ROM package as the grid shows it. FirmwareName is "-" when the rawprogram
/// entry names no image, and FirmwareExists tells whether that image is in the images folder.
/// </summary>
public sealed class PartitionEntry : INotifyPropertyChanged
{
    private bool _isSelected;

    public PartitionEntry(int lun, string partitionName, string firmwareName, string firmwarePath, bool firmwareExists)
    {
        Lun = lun;
        PartitionName = partitionName;
        FirmwareName = firmwareName;
        FirmwarePath = firmwarePath;
        FirmwareExists = firmwareExists;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Lun { get; }
    public string PartitionName { get; }
    public string FirmwareName { get; }
    public string FirmwarePath { get; }
    public bool FirmwareExists { get; }

    /// <summary>
    /// Raises PropertyChanged only on a real change, so the window's selected count is refreshed
    /// once per tick and not on every binding write-back.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
