namespace Fenster.Infrastructure;

/// <summary>
/// Resolves where Fenster keeps its own data: a Fenster folder under the user's local application
/// data.
/// </summary>
public sealed class FensterStoragePathProvider
{
    public string RootPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenster");

    public string ConfigurationPath => Path.Combine(RootPath, "configuration.json");

    /// <summary>
    /// The path for a new folder Fenster's backing folder; EnsureBackingFolderExists creates it.
    /// </summary>
    public string CreateUniqueFolderMirrorPath(string parentPath, string name)
    {
        return UniqueChildPath.Create(parentPath, name);
    }
}
