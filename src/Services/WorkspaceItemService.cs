/*
 * Picks a free name with UniqueChildPath, then creates that folder and returns its path.
 */
using Fenster.Infrastructure;

namespace Fenster.Services;

public sealed class WorkspaceItemService : IWorkspaceItemService
{
    public string CreateFolder(string parentPath, string baseName)
    {
        string folderPath = UniqueChildPath.Create(parentPath, baseName);
        Directory.CreateDirectory(folderPath);
        return folderPath;
    }
}
