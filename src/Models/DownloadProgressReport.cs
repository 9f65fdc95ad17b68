namespace ZalnoTo.UI.Models;

/// <summary>
/// Download progress: Percentage from 0 to 100 and the average speed so far.
/// </summary>
public sealed record DownloadProgressReport(
    double Percentage,
    double SpeedMegaBytesPerSecond
);
