/*
 * Sets up and removes a throwaway HOME for tests. The constructor saves and clears the listed
 * variables and HOME, then points HOME at a fresh temporary folder, and Dispose puts the saved
 * values back and deletes that folder.
 */
namespace Fenster.Tests;

/// <summary>
/// A temporary folder set as HOME, with the .local/share and Desktop folders that the path
/// providers resolve under it on Linux; the environment is restored on dispose.
/// </summary>
public sealed class TemporaryHome : IDisposable
{
    /// <summary>
    /// The XDG variables are cleared so the providers fall back to HOME; the OneDrive variables are
    /// cleared so tests see none unless they set them.
    /// </summary>
    private static readonly string[] ClearedVariables =
        ["XDG_DATA_HOME", "XDG_CONFIG_HOME", "OneDrive", "OneDriveConsumer", "OneDriveCommercial"];

    /// <summary>
    /// Unset variables are saved as null, so Dispose also leaves them unset again.
    /// </summary>
    private readonly Dictionary<string, string?> _savedVariables = [];

    public TemporaryHome()
    {
        Root = Directory.CreateTempSubdirectory("fenster-tests-").FullName;
        // HOME is added to the list so its original value is saved before it is overwritten.
        foreach (string name in ClearedVariables.Append("HOME"))
        {
            _savedVariables[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, null);
        }

        Environment.SetEnvironmentVariable("HOME", Root);
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
        Desktop = Directory.CreateDirectory(Path.Combine(Root, "Desktop")).FullName;
    }

    public string Root { get; }

    public string Desktop { get; }

    public string CreateFolder(params string[] parts)
    {
        return Directory.CreateDirectory(Path.Combine([Root, .. parts])).FullName;
    }

    public string CreateFile(params string[] parts)
    {
        string path = Path.Combine([Root, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each file holds its own path as content, so tests can tell files apart after moves.
        File.WriteAllText(path, path);
        return path;
    }

    public void Dispose()
    {
        foreach ((string name, string? value) in _savedVariables)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        // The environment is restored first, then everything the test created is deleted.
        Directory.Delete(Root, recursive: true);
    }
}
