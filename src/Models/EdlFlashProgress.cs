namespace ZalnoTo.UI.Models;

/// <summary>
/// One progress report of an EDL run. TotalStatus carries the stage words ("Sahara", "Writing",
/// "Reboot", "Complete") that the window's step tracker looks for.
/// </summary>
public sealed record EdlFlashProgress(
    string PartName,
    double PartPercent,
    string TotalStatus,
    double TotalPercent,
    string SpeedText
);
