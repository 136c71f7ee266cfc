namespace Fenster.Infrastructure;

/// <summary>
/// Resolves the current account's desktop folders: the shell's desktop, the profile's Desktop and
/// the Desktop of each OneDrive folder.
/// </summary>
public sealed class DesktopPathProvider
{
    private static readonly string[] OneDriveVariableNames = ["OneDrive", "OneDriveConsumer", "OneDriveCommercial"];

    public string DesktopPath => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>
    /// Only folders that exist, each once without regard to case, the shell's desktop first.
    /// </summary>
    public IReadOnlyList<string> DesktopPaths
    {
        get
        {
            List<string> candidates =
            [
                DesktopPath,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop")
            ];
            foreach (string variableName in OneDriveVariableNames)
            {
                string? oneDrivePath = Environment.GetEnvironmentVariable(variableName);
                if (!string.IsNullOrWhiteSpace(oneDrivePath))
                {
                    candidates.Add(Path.Combine(oneDrivePath, "Desktop"));
                }
            }

            return candidates
                .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
