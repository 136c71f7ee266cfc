/*
 * Lists the desktop items found under the given root folders.
 */
using Fenster.Models;

namespace Fenster.Services;

public interface IDesktopItemDiscoveryService
{
    IReadOnlyList<DesktopItemModel> LoadItems(IEnumerable<string> rootPaths);
}
