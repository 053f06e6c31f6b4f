/*
 * Stores an API key by id, hash and salt, and answers access checks: whether the key is usable
 * now, and whether an IP, domain or scope is permitted. Each check stands alone, so callers
 * combine them as needed.
 */
using TorroZo.Common.Kortex.Common;

namespace TorroZo.Common.Kortex.Security;

public class ApiKey : BaseEntity
{
    public DbObjectId UserId { get; set; }
    public DbObjectId AccountId { get; set; }
    public string KeyId { get; set; } = string.Empty;
    public string HashedKey { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<string> Scopes { get; set; } = new();
    public List<string> AllowedIpAddresses { get; set; } = new();
    public List<string> AllowedDomains { get; set; } = new();

    public int RateLimit { get; set; } = 1000;

    public ApiKeyStatus Status { get; set; }

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? ExpiresAt { get; set; }

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? LastUsedAt { get; set; }

    public long RequestCount { get; set; }

    public DbObjectId CreatedBy { get; set; }

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public bool IsValid()
    {
        if (Status != ApiKeyStatus.Active)
            return false;

        // A null ExpiresAt means the key never expires; a key whose expiry equals the current
        // instant is already invalid.
        if (ExpiresAt.HasValue && ExpiresAt.Value <= DateTime.UtcNow)
            return false;

        return true;
    }

    public bool IsIpAddressAllowed(string ipAddress)
    {
        // Matching uses exact, case-sensitive string equality, so two different spellings of one
        // address do not match each other.
        if (AllowedIpAddresses.Count == 0)
            return true; // No restrictions

        return AllowedIpAddresses.Contains(ipAddress);
    }

    public bool IsDomainAllowed(string domain)
    {
        if (AllowedDomains.Count == 0)
            return true; // No restrictions

        // Accepts the domain itself or any subdomain: with "example.com" allowed,
        // "api.example.com" passes through the ".example.com" suffix, while "badexample.com" fails
        // because the dot is required. A null domain throws once the list is non-empty.
        return AllowedDomains.Any(allowed => 
            domain.Equals(allowed, StringComparison.OrdinalIgnoreCase) ||
            domain.EndsWith($".{allowed}", StringComparison.OrdinalIgnoreCase));
    }

    public bool HasScope(string scope)
    {
        // "*" grants every scope; scope names compare case-sensitively.
        return Scopes.Contains(scope) || Scopes.Contains("*"); // Wildcard scope
    }
}
