using Fenster.Models;

namespace Fenster.ViewModels;

/// <summary>
/// Represents a friendly Fenster category choice shown by Fenster Settings.
/// </summary>
public sealed class RuleCategoryOptionViewModel
{
    /// <summary>
    /// Pairs a category value with the label shown for it in Fenster Settings.
    /// </summary>
    public required FensterRuleCategory Value { get; init; }

    public required string Label { get; init; }
}
