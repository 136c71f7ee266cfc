/*
 * Keeps one FileSystemWatcher per distinct existing root and sends their create, delete and rename
 * events into a single callback. Start first disposes the previous set, so a second call replaces
 * the watched folders instead of adding to them. Dispose does the same teardown.
 */
namespace Fenster.Infrastructure;

/// <summary>
/// Watches the top level of folders; the callback comes on a worker thread.
/// </summary>
public sealed class DesktopWatcher : IDesktopWatcher
{
    private readonly List<FileSystemWatcher> _watchers = [];

    public void Start(IEnumerable<string> rootPaths, Action onChanged)
    {
        Stop();
        // Folders that don't exist are skipped instead of being passed to the FileSystemWatcher
        // constructor, and roots that differ only in case share one watcher.
        foreach (string rootPath in rootPaths.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var watcher = new FileSystemWatcher(rootPath)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
            };
            watcher.Created += (_, _) => onChanged();
            watcher.Deleted += (_, _) => onChanged();
            watcher.Renamed += (_, _) => onChanged();
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private void Stop()
    {
        foreach (FileSystemWatcher watcher in _watchers)
        {
            watcher.Dispose();
        }

        _watchers.Clear();
    }
}
