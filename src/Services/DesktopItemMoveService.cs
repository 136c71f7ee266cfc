using Fenster.Models;

namespace Fenster.Services;

/// <summary>
/// Moves real files and folders into a folder under their own names. A same-named item in the
/// destination is never replaced: like a missing source or any other error, it is recorded as a
/// failure and the remaining items still move.
/// </summary>
public sealed class DesktopItemMoveService : IDesktopItemMoveService
{
    public DesktopItemMoveResult MoveItemsToBackingFolder(string backingFolderPath, IEnumerable<DesktopItemModel> items)
    {
        return MovePathsToFolder(backingFolderPath, items.Select(item => item.FullPath));
    }

    public DesktopItemMoveResult MovePathsToFolder(string destinationFolderPath, IEnumerable<string> sourcePaths)
    {
        var result = new DesktopItemMoveResult();
        foreach (string sourcePath in sourcePaths)
        {
            result.RequestedCount++;
            string itemName = Path.GetFileName(Path.TrimEndingDirectorySeparator(sourcePath));
            try
            {
                string destinationPath = Path.Combine(destinationFolderPath, itemName);
                if (File.Exists(destinationPath) || Directory.Exists(destinationPath))
                {
                    throw new IOException($"'{itemName}' already exists in '{destinationFolderPath}'.");
                }

                if (Directory.Exists(sourcePath))
                {
                    Directory.Move(sourcePath, destinationPath);
                }
                else if (File.Exists(sourcePath))
                {
                    File.Move(sourcePath, destinationPath);
                }
                else
                {
                    throw new FileNotFoundException($"'{sourcePath}' no longer exists.", sourcePath);
                }

                result.MovedCount++;
                result.MovedPaths.Add(destinationPath);
            }
            catch (Exception exception)
            {
                result.Failures.Add(new DesktopItemMoveFailure { ItemName = itemName, ErrorMessage = exception.Message });
            }
        }

        return result;
    }
}
