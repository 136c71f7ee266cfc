using Fenster.Infrastructure;
using Fenster.Models;

namespace Fenster.Services;

/// <summary>
/// Keeps a folder Fenster's backing folder: creates it, lists its top level and renames it.
/// </summary>
public sealed class FolderMirrorService : IFolderMirrorService
{
    public void EnsureBackingFolderExists(FensterModel fenster)
    {
        Directory.CreateDirectory(fenster.BackingFolderPath);
    }

    /// <summary>
    /// Folders first, then files, each by name; a folder that is gone has no items.
    /// </summary>
    public IReadOnlyList<FensterItemModel> LoadItems(string folderPath)
    {
        if (!Directory.Exists(folderPath))
        {
            return [];
        }

        return
        [
            .. Directory.GetDirectories(folderPath).Order().Select(path => CreateItem(path, FensterItemType.Folder)),
            .. Directory.GetFiles(folderPath).Order().Select(path => CreateItem(path, FensterItemType.File))
        ];
    }

    /// <summary>
    /// Characters a file name can't hold become '_', and a name taken by another item gets a
    /// number, so the returned folder name can differ from newName.
    /// </summary>
    public string RenameBackingFolder(FensterModel fenster, string newName)
    {
        string currentPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fenster.BackingFolderPath));
        string parentPath = Path.GetDirectoryName(currentPath) ?? currentPath;
        char[] invalidCharacters = Path.GetInvalidFileNameChars();
        string safeName = string.Concat(newName.Select(character => invalidCharacters.Contains(character) ? '_' : character));

        // The folder already has that name: stepping to "name (2)" would rename it for nothing.
        if (string.Equals(Path.Combine(parentPath, safeName), currentPath, StringComparison.OrdinalIgnoreCase))
        {
            return currentPath;
        }

        string newPath = UniqueChildPath.Create(parentPath, safeName);
        Directory.Move(currentPath, newPath);
        return newPath;
    }

    private static FensterItemModel CreateItem(string path, FensterItemType itemType)
    {
        return new FensterItemModel
        {
            Name = Path.GetFileName(path),
            FullPath = Path.GetFullPath(path),
            ItemType = itemType
        };
    }
}
