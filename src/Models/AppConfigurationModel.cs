/*
 * Holds the saved settings: every Fenster, open counts keyed without regard to case, and the flag
 * for auto-hiding icons.
 */
namespace Fenster.Models;

public sealed class AppConfigurationModel
{
    public List<FensterModel> Fensters { get; set; } = [];

    public Dictionary<string, int> ItemOpenCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public bool AutoHideDesktopIcons { get; set; }
}
