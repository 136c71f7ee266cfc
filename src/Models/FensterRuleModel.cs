using System.Text.Json.Serialization;

namespace Fenster.Models;

public sealed class FensterRuleModel
{
    public string Name { get; set; } = string.Empty;

    public FensterRuleType RuleType { get; set; }

    public string MatchValue { get; set; } = string.Empty;

    public FensterRuleCategory Category { get; set; }

    /// <summary>
    /// What the rule shows, in words; derived, so it is not written to the configuration file.
    /// </summary>
    [JsonIgnore]
    public string Summary
    {
        get
        {
            bool hasMatchValue = !string.IsNullOrWhiteSpace(MatchValue);
            if (Category == FensterRuleCategory.None)
            {
                return hasMatchValue ? $"Name contains \"{MatchValue}\"" : "No rule yet";
            }

            return hasMatchValue ? $"{Category} with \"{MatchValue}\" in the name" : Category.ToString();
        }
    }
}
