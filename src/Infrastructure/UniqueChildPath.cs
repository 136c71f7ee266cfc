namespace Fenster.Infrastructure;

/// <summary>
/// Picks a name under a folder that no file or folder holds yet: "name", else "name (2)", "name (3)"
/// and so on. It creates nothing.
/// </summary>
public static class UniqueChildPath
{
    public static string Create(string parentPath, string name)
    {
        string candidatePath = Path.Combine(parentPath, name);
        for (int number = 2; File.Exists(candidatePath) || Directory.Exists(candidatePath); number++)
        {
            candidatePath = Path.Combine(parentPath, $"{name} ({number})");
        }

        return candidatePath;
    }
}
