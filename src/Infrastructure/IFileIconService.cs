using System.Windows.Media;
using Fenster.Models;

namespace Fenster.Infrastructure;

public interface IFileIconService
{
    /// <summary>
    /// Never null: a path that is gone gets the generic icon of its item type.
    /// </summary>
    ImageSource GetIcon(string fullPath, FensterItemType itemType);
}
