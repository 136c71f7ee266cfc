namespace Fenster.Infrastructure;

/// <summary>
/// Watches one folder Fenster's backing folder through a DesktopWatcher on that single root.
/// </summary>
public sealed class FolderMirrorWatcher : IFolderMirrorWatcher
{
    private readonly DesktopWatcher _watcher = new();

    public void Start(string folderPath, Action onChanged)
    {
        _watcher.Start([folderPath], onChanged);
    }

    public void Dispose()
    {
        _watcher.Dispose();
    }
}
