/*
 * Carries the display data for one listed item: identity, type label and icon are fixed at
 * creation, while size, open count and modification time can be updated later.
 */
using System.Windows.Media;

namespace Fenster.ViewModels;

public sealed class DisplayItemViewModel
{
    public required string Name { get; init; }

    public required string FullPath { get; init; }

    public required string ItemTypeLabel { get; init; }

    public required ImageSource IconSource { get; init; }

    public long ItemSizeBytes { get; set; }

    public int TimesOpened { get; set; }

    public DateTime LastModifiedUtc { get; set; }
}
