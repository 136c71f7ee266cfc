/*
 * GetAssignments runs every item through Matches once for each Fenster. The result has one entry
 * per Fenster, which may be empty, and one item can appear under several Fensters. Matches checks
 * the text first and then MatchesCategory, which decides folders by item type and files by looking
 * up their extension in the sets below.
 */
using Fenster.Models;

namespace Fenster.Services;

/// <summary>
/// Matches desktop items against Fenster rules: the category must hold and, where the rule has
/// text, the item's name must contain it without regard to case.
/// </summary>
public sealed class RuleEngineService : IRuleEngineService
{
    /// <summary>
    /// The sets compare without regard to case, so "PHOTO.JPG" counts as a picture. Every entry
    /// keeps its dot because Path.GetExtension returns the dot too.
    /// </summary>
    private static readonly HashSet<string> PictureExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".svg", ".ico", ".raw"
    };

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".aac", ".ogg", ".m4a", ".wma", ".opus", ".aiff", ".mid"
    };

    /// <summary>
    /// No category reads this set except Media.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".webm", ".m4v", ".mpg", ".mpeg"
    };

    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".odt", ".ods",
        ".odp", ".csv", ".md", ".xps", ".epub"
    };

    private static readonly HashSet<string> ApplicationExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".lnk", ".url", ".bat", ".cmd", ".com", ".appref-ms", ".ps1"
    };

    public IReadOnlyDictionary<Guid, IReadOnlyList<DesktopItemModel>> GetAssignments(
        IReadOnlyList<DesktopItemModel> items,
        IEnumerable<FensterModel> fensters)
    {
        // The indexer is used, not Add, so a Fenster that appears twice replaces its earlier entry
        // instead of throwing.
        Dictionary<Guid, IReadOnlyList<DesktopItemModel>> assignments = [];
        foreach (FensterModel fenster in fensters)
        {
            // ToList collects the matches at once and keeps the items' order.
            assignments[fenster.Id] = items.Where(item => Matches(fenster.Rule, item)).ToList();
        }

        return assignments;
    }

    /// <summary>
    /// None sets no condition of its own, but None without text matches nothing, so a new Fenster
    /// stays empty until a rule is set.
    /// </summary>
    private static bool Matches(FensterRuleModel rule, DesktopItemModel item)
    {
        bool hasMatchValue = !string.IsNullOrWhiteSpace(rule.MatchValue);
        if (rule.Category == FensterRuleCategory.None && !hasMatchValue)
        {
            return false;
        }

        // Text made only of whitespace counts as no text. Example: MatchValue "rep" with category
        // Documents matches "Report.PDF", but not a folder named "Reports".
        if (hasMatchValue && !item.Name.Contains(rule.MatchValue, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return MatchesCategory(rule.Category, item);
    }

    private static bool MatchesCategory(FensterRuleCategory category, DesktopItemModel item)
    {
        if (category is FensterRuleCategory.None or FensterRuleCategory.All)
        {
            return true;
        }

        if (category == FensterRuleCategory.Folders)
        {
            return item.ItemType == FensterItemType.Folder;
        }

        // The remaining categories are kinds of file, told apart by extension.
        if (item.ItemType != FensterItemType.File)
        {
            // A folder never matches a file category, even when it is named "photos.jpg".
            return false;
        }

        // A name without a dot gives an empty extension, which no set holds, so such a file
        // matches only under None or All.
        string extension = Path.GetExtension(item.Name);
        // Example: "clip.MP4" is Media through VideoExtensions, but it is not in Pictures, Audio,
        // Documents or Applications.
        return category switch
        {
            FensterRuleCategory.Pictures => PictureExtensions.Contains(extension),
            FensterRuleCategory.Audio => AudioExtensions.Contains(extension),
            FensterRuleCategory.Documents => DocumentExtensions.Contains(extension),
            FensterRuleCategory.Applications => ApplicationExtensions.Contains(extension),
            FensterRuleCategory.Media => PictureExtensions.Contains(extension)
                || AudioExtensions.Contains(extension)
                || VideoExtensions.Contains(extension),
            _ => false
        };
    }
}
