using Fenster.Models;

namespace Fenster.Services;

public interface IRuleEngineService
{
    /// <summary>
    /// For each Fenster, keyed by its Id, the items its rule matches in the items' order; an item
    /// may match several Fensters.
    /// </summary>
    IReadOnlyDictionary<Guid, IReadOnlyList<DesktopItemModel>> GetAssignments(
        IReadOnlyList<DesktopItemModel> items,
        IEnumerable<FensterModel> fensters);
}
