/*
 * Tracks a user session's identity, client details, scopes and lifetime, and updates it in place
 * as requests arrive, when it is extended and when it ends. IsValid and HasScope answer checks,
 * and UpdateActivity counts requests and records the latest IP. Terminate changes the status, so
 * later IsValid calls fail. SessionConfig holds the lifetime, idle, extension and cleanup
 * settings.
 */
using TorroZo.Common.Kortex.Common;

namespace TorroZo.Common.Kortex.Security;

public class UserSession : BaseEntity
{
    public string SessionId { get; set; } = string.Empty;
    public DbObjectId UserId { get; set; }
    public DbObjectId AccountId { get; set; }
    public string IpAddress { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public List<string> Scopes { get; set; } = new();
    public Dictionary<string, object> Metadata { get; set; } = new();
    public SessionStatus Status { get; set; }
    public SessionType Type { get; set; }
    public string? DeviceFingerprint { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime ExpiresAt { get; set; }
    public string? LastIpAddress { get; set; }

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime LastActivityAt { get; set; } = DateTime.UtcNow;

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? TerminatedAt { get; set; }
    public string? TerminationReason { get; set; }
    public string? AccessTokenId { get; set; }
    public string? RefreshTokenId { get; set; }
    public long RequestCount { get; set; }
    public bool IsValid()
    {
        if (Status != SessionStatus.Active)
            return false;

        // Checks expiry only, so an idle session stays valid until ExpiresAt; GetIdleTime reports
        // the idle span separately.
        if (ExpiresAt <= DateTime.UtcNow)
            return false;

        return true;
    }

    public bool HasScope(string scope)
    {
        return Scopes.Contains(scope) || Scopes.Contains("*");
    }

    public void UpdateActivity(string? ipAddress = null)
    {
        LastActivityAt = DateTime.UtcNow;
        
        // A null or empty IP keeps the previous LastIpAddress. RequestCount is bumped either way,
        // and the status is not checked, so activity on a terminated session still counts.
        if (!string.IsNullOrEmpty(ipAddress))
            LastIpAddress = ipAddress;
            
        RequestCount++;
    }

    public void Terminate(string reason = "User logout")
    {
        // Leaves ExpiresAt alone; IsValid fails at the status check first.
        Status = SessionStatus.Terminated;
        TerminatedAt = DateTime.UtcNow;
        TerminationReason = reason;
    }

    public void ExtendExpiration(TimeSpan extension)
    {
        // Counts from now, not from the current ExpiresAt: with 5 hours left, extending by 1 hour
        // sets expiry to 1 hour from now, which shortens it.
        ExpiresAt = DateTime.UtcNow.Add(extension);
    }

    public bool HasIpAddressChanged(string currentIp)
    {
        // Compares against the IP recorded at creation, IpAddress, not LastIpAddress, and ignores
        // case; an empty stored IpAddress always reports no change.
        return !string.IsNullOrEmpty(IpAddress) && 
               !IpAddress.Equals(currentIp, StringComparison.OrdinalIgnoreCase);
    }

    public TimeSpan GetAge()
    {
        return DateTime.UtcNow - CreatedAt;
    }

    public TimeSpan GetIdleTime()
    {
        return DateTime.UtcNow - LastActivityAt;
    }
}

public class SessionConfig
{
    /// <summary>
    /// Durations and counts only; the class holds them without enforcing them.
    /// </summary>
    public TimeSpan DefaultLifetime { get; set; } = TimeSpan.FromHours(8);
    public TimeSpan MaximumLifetime { get; set; } = TimeSpan.FromHours(24);
    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromHours(2);
    public int MaxConcurrentSessions { get; set; } = 5;
    public bool CheckIpAddressChanges { get; set; } = true;
    public bool ExtendOnActivity { get; set; } = true;
    public TimeSpan ExtensionAmount { get; set; } = TimeSpan.FromHours(1);
    public bool EnableCleanup { get; set; } = true;
    public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromHours(1);
}
