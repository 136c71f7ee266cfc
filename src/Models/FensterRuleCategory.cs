/*
 * The kinds of item a rule accepts; None and All add no condition, and Media covers pictures,
 * audio and video.
 */
namespace Fenster.Models;

public enum FensterRuleCategory
{
    None,
    All,
    Folders,
    Pictures,
    Audio,
    Documents,
    Applications,
    Media
}
