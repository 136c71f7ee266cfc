namespace Fenster.Infrastructure;

public interface IDesktopIconVisibilityService
{
    /// <summary>
    /// Shows or hides the desktop's own icons; false when the shell's icon list was not found.
    /// </summary>
    bool TrySetDesktopIconsVisible(bool visible);
}
