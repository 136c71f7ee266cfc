using Fenster.Models;

namespace Fenster.Services;

public interface IFolderMirrorService
{
    void EnsureBackingFolderExists(FensterModel fenster);

    IReadOnlyList<FensterItemModel> LoadItems(string folderPath);

    /// <summary>
    /// Renames the backing folder and returns its new path, whose name can differ from newName.
    /// </summary>
    string RenameBackingFolder(FensterModel fenster, string newName);
}
