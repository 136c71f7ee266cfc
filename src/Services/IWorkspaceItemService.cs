namespace Fenster.Services;

public interface IWorkspaceItemService
{
    /// <summary>
    /// Creates a folder named baseName under parentPath, numbered when the name is taken, and
    /// returns its path.
    /// </summary>
    string CreateFolder(string parentPath, string baseName);
}
