/*
 * One Fenster's saved state: identity, mode, rule, folders, bounds and display settings. Its
 * defaults give a new Fenster a 420 by 580 panel with 48-unit icons.
 */
namespace Fenster.Models;

public sealed class FensterModel
{
    /// <summary>
    /// Each instance gets a new Id, and the rule engine keys its assignments by this value, so it
    /// must not change once saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public FensterMode Mode { get; set; }

    public string BackingFolderPath { get; set; } = string.Empty;

    /// <summary>
    /// Empty means the current account's desktop folders.
    /// </summary>
    public string SourceScopePath { get; set; } = string.Empty;

    public string AccentColorHex { get; set; } = "#6D8AA6";

    /// <summary>
    /// Starts as an empty rule, which the rule engine matches to nothing until a category or text
    /// is set.
    /// </summary>
    public FensterRuleModel Rule { get; set; } = new();

    public bool IsCollapsed { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; } = 420;

    public double Height { get; set; } = 580;

    public double IconSize { get; set; } = 48;

    public FensterOpenDirection OpenDirection { get; set; }

    public FensterItemSortMode SortMode { get; set; }

    public List<string> ManualSortPaths { get; set; } = [];

    public List<string> PinnedPaths { get; set; } = [];
}
