namespace Fenster.Models;

/// <summary>
/// The outcome of moving (or pinning) a batch of paths; a new instance is an empty result.
/// </summary>
public sealed class DesktopItemMoveResult
{
    public int RequestedCount { get; set; }

    public int MovedCount { get; set; }

    public int FailedCount => Failures.Count;

    public List<DesktopItemMoveFailure> Failures { get; init; } = [];

    public List<string> MovedPaths { get; init; } = [];
}
