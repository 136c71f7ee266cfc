/*
 * How a Fenster's items are ordered; each Fenster stores one as SortMode.
 */
namespace Fenster.Models;

public enum FensterItemSortMode
{
    Name,
    Size,
    Newest,
    TimesOpened,
    Manual
}
