/*
 * Moves items or paths into a folder, recording each failure instead of stopping the batch.
 */
using Fenster.Models;

namespace Fenster.Services;

public interface IDesktopItemMoveService
{
    DesktopItemMoveResult MoveItemsToBackingFolder(string backingFolderPath, IEnumerable<DesktopItemModel> items);

    DesktopItemMoveResult MovePathsToFolder(string destinationFolderPath, IEnumerable<string> sourcePaths);
}
