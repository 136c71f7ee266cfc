namespace Fenster.Infrastructure;

public interface IDesktopWatcher : IDisposable
{
    /// <summary>
    /// Stops what was watched before, then calls onChanged when a file or folder is created,
    /// deleted or renamed at the top level of any existing root.
    /// </summary>
    void Start(IEnumerable<string> rootPaths, Action onChanged);
}
