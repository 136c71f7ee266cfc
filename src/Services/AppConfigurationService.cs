/*
 * Reads and writes the app's JSON configuration file under the storage root, and creates a
 * four-entry starter configuration when the file is missing or deserializes to null. LoadOrCreate
 * and Save each create the root directory first, so callers need no setup order. LoadOrCreate
 * writes the starter through Save, so the next load reads it back from disk. One indented options
 * instance serves both reading and writing.
 */
using System.IO;
using System.Text.Json;
using Fenster.Infrastructure;
using Fenster.Models;

namespace Fenster.Services;

/// <summary>
/// Loads and saves application configuration from the Fenster data root.
/// </summary>
public sealed class AppConfigurationService : IAppConfigurationService
{
    /// <summary>
    /// Shared by reads and writes; WriteIndented only shapes the saved text and has no effect on
    /// parsing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
    private readonly FensterStoragePathProvider _storagePathProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="AppConfigurationService"/> class.
    /// </summary>
    /// <param name="storagePathProvider">The component responsible for resolving managed storage paths.</param>
    public AppConfigurationService(FensterStoragePathProvider storagePathProvider)
    {
        _storagePathProvider = storagePathProvider;
    }

    /// <summary>
    /// Loads existing configuration or creates a starter file with four desktop Fensters.
    /// </summary>
    public AppConfigurationModel LoadOrCreate()
    {
        // CreateDirectory does nothing when the folder already exists, and creating it here lets
        // the starter Save below write its file.
        Directory.CreateDirectory(_storagePathProvider.RootPath);

        if (!File.Exists(_storagePathProvider.ConfigurationPath))
        {
            AppConfigurationModel defaultConfiguration = CreateDefaultConfiguration();
            Save(defaultConfiguration);
            return defaultConfiguration;
        }

        string json = File.ReadAllText(_storagePathProvider.ConfigurationPath);
        // Deserialize returns null for a literal JSON null; malformed JSON throws instead and
        // reaches the caller.
        AppConfigurationModel? loadedConfiguration = JsonSerializer.Deserialize<AppConfigurationModel>(json, JsonOptions);
        if (loadedConfiguration is null)
        {
            // A null result is treated like a missing file, and the starter overwrites the stored
            // text.
            AppConfigurationModel defaultConfiguration = CreateDefaultConfiguration();
            Save(defaultConfiguration);
            return defaultConfiguration;
        }

        return loadedConfiguration;
    }

    /// <summary>
    /// Persists the supplied configuration as formatted JSON.
    /// </summary>
    public void Save(AppConfigurationModel configuration)
    {
        Directory.CreateDirectory(_storagePathProvider.RootPath);
        string json = JsonSerializer.Serialize(configuration, JsonOptions);
        // WriteAllText replaces the whole file, so each save stores exactly the serialized model.
        File.WriteAllText(_storagePathProvider.ConfigurationPath, json);
    }

    /// <summary>
    /// Produces the starter configuration with four useful desktop-backed Fensters.
    /// </summary>
    private AppConfigurationModel CreateDefaultConfiguration()
    {
        // Layout is a two-by-two grid built from the 420 by 580 default size. Columns sit at x 20
        // and 470, which is 20 plus 420 plus a 30 gap. Rows sit at y 20 and 660, which is 20 plus
        // 580 plus a 60 gap. The open-count map is case-insensitive, so keys differing only in
        // letter case share one count.
        return new AppConfigurationModel
        {
            Fensters =
            [
                CreateDefaultDesktopFenster("Folders", "Shows desktop folders.", FensterRuleCategory.Folders, "#5C7287", x: 20, y: 20),
                CreateDefaultDesktopFenster("Applications", "Shows desktop applications and shortcuts.", FensterRuleCategory.Applications, "#5D7D73", x: 470, y: 20),
                CreateDefaultDesktopFenster("Documents", "Shows desktop documents.", FensterRuleCategory.Documents, "#7A6A8D", x: 20, y: 660),
                CreateDefaultDesktopFenster("Media", "Shows desktop pictures, audio, and video.", FensterRuleCategory.Media, "#7C6A5D", x: 470, y: 660)
            ],
            ItemOpenCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
            AutoHideDesktopIcons = false
        };
    }

    /// <summary>
    /// Creates a starter desktop-backed Fenster configuration for the supplied built-in category.
    /// </summary>
    private static FensterModel CreateDefaultDesktopFenster(
        string name,
        string description,
        FensterRuleCategory category,
        string accentColorHex,
        double x,
        double y)
    {
        // Each call gets a fresh Guid, so the four starters never share an Id. Width and height
        // must stay at 420 and 580 for the grid positions above to avoid overlap.
        return new FensterModel
        {
            Id = Guid.NewGuid(),
            Name = name,
            Description = description,
            Mode = FensterMode.DesktopGroup,
            BackingFolderPath = string.Empty,
            SourceScopePath = string.Empty,
            AccentColorHex = accentColorHex,
            Rule = new FensterRuleModel
            {
                Name = $"{name} Rule",
                RuleType = FensterRuleType.NameContains,
                MatchValue = string.Empty,
                Category = category
            },
            IsCollapsed = false,
            X = x,
            Y = y,
            Width = 420,
            Height = 580,
            IconSize = 48,
            OpenDirection = FensterOpenDirection.TopToBottom,
            SortMode = FensterItemSortMode.Name
        };
    }
}
