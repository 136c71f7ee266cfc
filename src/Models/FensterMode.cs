/*
 * Whether a Fenster groups desktop items or mirrors its own backing folder.
 */
namespace Fenster.Models;

public enum FensterMode
{
    DesktopGroup,
    FolderMirror
}
