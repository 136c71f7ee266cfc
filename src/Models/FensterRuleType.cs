/*
 * The only rule type; matching reads Category and MatchValue, not this value.
 */
namespace Fenster.Models;

public enum FensterRuleType
{
    NameContains
}
