/*
 * Holds one security rule, which by default is enabled, blocks, and has priority 100.
 */
using TorroZo.Common.Kortex.Common;

namespace TorroZo.Common.Kortex.Proxy;

public class SecurityRule
{
    public string Name { get; set; }
    public string Condition { get; set; }
    public SecurityAction Action { get; set; } = SecurityAction.Block;
    public int Priority { get; set; } = 100;
    public bool Enabled { get; set; } = true;
}
