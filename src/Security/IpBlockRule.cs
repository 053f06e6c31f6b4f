/*
 * Records one IP block with its reason, who set it, when it was set, an optional expiry and an
 * optional unblock time.
 */
using TorroZo.Common.Kortex.Common;

namespace TorroZo.Common.Kortex.Security;

public class IpBlockRule : BaseEntity
{
    public string IpAddress { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Has no initializer, so it stays DateTime.MinValue until set.
    /// </summary>
    public DateTime BlockedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string BlockedBy { get; set; } = string.Empty;
    public DateTime? UnblockedAt { get; set; }
}
