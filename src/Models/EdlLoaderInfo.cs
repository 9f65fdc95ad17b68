namespace ZalnoTo.UI.Models;

/// <summary>
/// What a loader file turned out to be, as one line for the log.
/// </summary>
public sealed record EdlLoaderInfo(
    string Description
);
