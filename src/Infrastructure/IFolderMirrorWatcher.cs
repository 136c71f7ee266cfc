namespace Fenster.Infrastructure;

public interface IFolderMirrorWatcher : IDisposable
{
    /// <summary>
    /// Replaces what was watched before with the top level of folderPath.
    /// </summary>
    void Start(string folderPath, Action onChanged);
}
