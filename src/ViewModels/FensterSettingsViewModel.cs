/*
 * Presents a FensterModel's settings for editing by copying its values into fields when
 * constructed. Each editable property raises a change notification only when its value actually
 * changes. The accent colour changes only through SetAccentColor, which keeps the stored hex text
 * and its preview brush in step. Mode, backing folder and source scope are read-only and fixed at
 * construction.
 */
using System.Windows.Media;
using Fenster.Models;

namespace Fenster.ViewModels;

public sealed class FensterOpenDirectionOptionViewModel
{
    public required FensterOpenDirection Value { get; init; }

    public required string Label { get; init; }
}

public sealed class FensterSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Static, so every instance hands out the same option list objects rather than building new
    /// ones.
    /// </summary>
    private static readonly IReadOnlyList<RuleCategoryOptionViewModel> DefaultCategoryOptions =
    [
        new() { Value = FensterRuleCategory.None, Label = "None" },
        new() { Value = FensterRuleCategory.All, Label = "All" },
        new() { Value = FensterRuleCategory.Folders, Label = "Folders" },
        new() { Value = FensterRuleCategory.Pictures, Label = "Pictures" },
        new() { Value = FensterRuleCategory.Audio, Label = "Audio" },
        new() { Value = FensterRuleCategory.Documents, Label = "Documents" },
        new() { Value = FensterRuleCategory.Applications, Label = "Applications" },
        new() { Value = FensterRuleCategory.Media, Label = "Media" }
    ];

    private static readonly IReadOnlyList<FensterOpenDirectionOptionViewModel> DefaultOpenDirectionOptions =
    [
        new() { Value = FensterOpenDirection.TopToBottom, Label = "Top to Bottom" },
        new() { Value = FensterOpenDirection.BottomToTop, Label = "Bottom to Top" }
    ];

    private string _name;
    private string _description;
    private string _ruleMatchValue;
    private FensterRuleCategory _selectedCategory;
    private string _accentColorHex;
    private Brush _accentPreviewBrush;
    private double _iconSize;
    private FensterOpenDirection _selectedOpenDirection;

    /// <summary>
    /// Takes a snapshot of the model's values. The preview brush is built last, from the copied
    /// hex, and is written straight to the field, so no change notification fires during
    /// construction.
    /// </summary>
    public FensterSettingsViewModel(FensterModel fenster)
    {
        _name = fenster.Name;
        _description = fenster.Description;
        // Maps the mode to a display label. HasSourceScope compares against the exact "Fenster"
        // text, so changing these strings changes that result.
        ModeLabel = fenster.Mode switch
        {
            FensterMode.FolderMirror => "Fenster Folder",
            FensterMode.DesktopGroup => "Fenster",
            _ => "Unknown"
        };
        BackingFolderPath = fenster.BackingFolderPath;
        // A null, empty or whitespace-only scope is shown as "Desktop" instead of a blank value.
        SourceScopePath = string.IsNullOrWhiteSpace(fenster.SourceScopePath) ? "Desktop" : fenster.SourceScopePath;
        _ruleMatchValue = fenster.Rule.MatchValue;
        _selectedCategory = fenster.Rule.Category;
        _accentColorHex = fenster.AccentColorHex;
        _iconSize = fenster.IconSize;
        _selectedOpenDirection = fenster.OpenDirection;
        CategoryOptions = DefaultCategoryOptions;
        OpenDirectionOptions = DefaultOpenDirectionOptions;
        _accentPreviewBrush = CreateAccentPreviewBrush(_accentColorHex);
    }

    public string Name
    {
        get => _name;
        set
        {
            // Strings are compared by value, so assigning identical text raises no notification.
            if (_name == value)
            {
                return;
            }

            _name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    public string Description
    {
        get => _description;
        set
        {
            if (_description == value)
            {
                return;
            }

            _description = value;
            OnPropertyChanged(nameof(Description));
        }
    }

    public string ModeLabel { get; }

    public string BackingFolderPath { get; }

    /// <summary>
    /// True only when the path contains non-whitespace text.
    /// </summary>
    public bool HasBackingFolder => !string.IsNullOrWhiteSpace(BackingFolderPath);

    public string SourceScopePath { get; }

    /// <summary>
    /// Depends on the label text, so only DesktopGroup mode gives true, and FolderMirror or an
    /// unknown mode gives false.
    /// </summary>
    public bool HasSourceScope => ModeLabel == "Fenster";

    public string RuleMatchValue
    {
        get => _ruleMatchValue;
        set
        {
            if (_ruleMatchValue == value)
            {
                return;
            }

            _ruleMatchValue = value;
            OnPropertyChanged(nameof(RuleMatchValue));
        }
    }

    public FensterRuleCategory SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (_selectedCategory == value)
            {
                return;
            }

            _selectedCategory = value;
            OnPropertyChanged(nameof(SelectedCategory));
        }
    }

    public string AccentColorHex
    {
        get => _accentColorHex;
        // The setter is private so the hex cannot change without SetAccentColor also rebuilding
        // the matching brush.
        private set
        {
            if (_accentColorHex == value)
            {
                return;
            }

            _accentColorHex = value;
            OnPropertyChanged(nameof(AccentColorHex));
        }
    }

    public Brush AccentPreviewBrush
    {
        get => _accentPreviewBrush;
        private set
        {
            // Compares object identity, not colour, so a different brush object of the same colour
            // still counts as a change.
            if (ReferenceEquals(_accentPreviewBrush, value))
            {
                return;
            }

            _accentPreviewBrush = value;
            OnPropertyChanged(nameof(AccentPreviewBrush));
        }
    }

    public double IconSize
    {
        get => _iconSize;
        set
        {
            // Changes smaller than 0.01 are ignored: with 48 stored, 48.005 is dropped while 48.02
            // is stored and announced.
            if (Math.Abs(_iconSize - value) < 0.01)
            {
                return;
            }

            _iconSize = value;
            OnPropertyChanged(nameof(IconSize));
        }
    }

    public IReadOnlyList<RuleCategoryOptionViewModel> CategoryOptions { get; }

    public FensterOpenDirection SelectedOpenDirection
    {
        get => _selectedOpenDirection;
        set
        {
            if (_selectedOpenDirection == value)
            {
                return;
            }

            _selectedOpenDirection = value;
            OnPropertyChanged(nameof(SelectedOpenDirection));
        }
    }

    public IReadOnlyList<FensterOpenDirectionOptionViewModel> OpenDirectionOptions { get; }

    /// <summary>
    /// The hex is stored even when it cannot be parsed; the preview then falls back to SteelBlue,
    /// so the text and the preview can differ.
    /// </summary>
    public void SetAccentColor(string accentColorHex)
    {
        AccentColorHex = accentColorHex;
        AccentPreviewBrush = CreateAccentPreviewBrush(accentColorHex);
    }

    /// <summary>
    /// Parses the text with WPF's BrushConverter. Any exception it throws, such as for malformed
    /// text, is caught and SteelBlue is returned instead.
    /// </summary>
    private static Brush CreateAccentPreviewBrush(string accentColorHex)
    {
        try
        {
            return (Brush)new BrushConverter().ConvertFromString(accentColorHex)!;
        }
        catch
        {
            return Brushes.SteelBlue;
        }
    }
}
