/*
 * Stores one security rule: its type, the action to take, a pattern, a priority and optional
 * free-form parameters, enabled by default. Parameters is nullable, unlike the other collections
 * in these entities.
 */
using TorroZo.Common.Kortex.Common;

namespace TorroZo.Common.Kortex.Security;

public class SecurityRule : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public SecurityRuleType Type { get; set; }
    public SecurityAction Action { get; set; }
    public string Pattern { get; set; } = string.Empty; // Regex or pattern
    public string? Description { get; set; }
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; } = 100;
    public Dictionary<string, object>? Parameters { get; set; }
}
