using Fenster.Infrastructure;
using Fenster.Models;

namespace Fenster.Services;

/// <summary>
/// Enumerates top-level files and folders from the current user's desktop scopes.
/// </summary>
public sealed class DesktopItemDiscoveryService : IDesktopItemDiscoveryService
{
    private readonly DesktopPathProvider _desktopPathProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="DesktopItemDiscoveryService"/> class.
    /// </summary>
    /// <param name="desktopPathProvider">The component responsible for resolving local and OneDrive Desktop paths.</param>
    public DesktopItemDiscoveryService(DesktopPathProvider desktopPathProvider)
    {
        _desktopPathProvider = desktopPathProvider;
    }

    /// <summary>
    /// Loads the default desktop item snapshot in a stable alphabetical order.
    /// </summary>
    public IReadOnlyList<DesktopItemModel> LoadDesktopItems()
    {
        return LoadItems(_desktopPathProvider.DesktopPaths);
    }

    /// <summary>
    /// Loads top-level directories and files from the supplied roots in a stable alphabetical order.
    /// </summary>
    public IReadOnlyList<DesktopItemModel> LoadItems(IEnumerable<string> rootPaths)
    {
        List<DesktopItemModel> items = [];
        HashSet<string> seenPaths = new(StringComparer.OrdinalIgnoreCase);

        // Blank and case-insensitively duplicate roots are skipped; roots that do not exist are
        // skipped instead of throwing.
        foreach (string rootPath in rootPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(rootPath))
            {
                continue;
            }

            // Folders are added before files, so when the same full path shows up twice, the first
            // entry found is kept.
            foreach (string directoryPath in Directory
                         .GetDirectories(rootPath)
                         .OrderBy(path => path))
            {
                string fullPath = Path.GetFullPath(directoryPath);
                // Overlapping roots, such as local and OneDrive desktops, can list the same path;
                // the first occurrence wins.
                if (!seenPaths.Add(fullPath))
                {
                    continue;
                }

                items.Add(new DesktopItemModel
                {
                    Name = Path.GetFileName(directoryPath),
                    FullPath = fullPath,
                    ItemType = FensterItemType.Folder
                });
            }

            foreach (string filePath in Directory
                         .GetFiles(rootPath)
                         .OrderBy(path => path))
            {
                string fullPath = Path.GetFullPath(filePath);
                if (!seenPaths.Add(fullPath))
                {
                    continue;
                }

                items.Add(new DesktopItemModel
                {
                    Name = Path.GetFileName(filePath),
                    FullPath = fullPath,
                    ItemType = FensterItemType.File
                });
            }
        }

        // The final order is by name without regard to case across all roots, so the per-root
        // ordering above only decides which duplicate is kept.
        return items
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
