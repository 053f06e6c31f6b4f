/*
 * Tracks an issued JWT as a stored record keyed by TokenId, with its claims, scopes and lifetime,
 * and answers whether it is valid now and how long it has left. JwtTokenConfig holds the issuing
 * defaults: signing algorithm, issuer, audience, a lifetime per token type, and validation
 * switches.
 */
using TorroZo.Common.Kortex.Common;

namespace TorroZo.Common.Kortex.Security;

public class JwtToken : BaseEntity
{
    public string TokenId { get; set; } = string.Empty;
    public JwtTokenType TokenType { get; set; }
    public DbObjectId AccountId { get; set; }
    public DbObjectId? UserId { get; set; }
    public string? ServiceName { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    public List<string> Scopes { get; set; } = new();
    public Dictionary<string, object> CustomClaims { get; set; } = new();
    public JwtTokenStatus Status { get; set; }

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime ExpiresAt { get; set; }

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? NotBefore { get; set; }

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime IssuedAt { get; set; } = DateTime.UtcNow;

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? LastUsedAt { get; set; }

    public string? IssuedFromIp { get; set; }
    public string? IssuedFromUserAgent { get; set; }
    public string? RefreshTokenId { get; set; }

    public bool IsValid()
    {
        if (Status != JwtTokenStatus.Active)
            return false;

        // One snapshot of now serves both the expiry and not-before checks, so both judge the same
        // instant. A token expiring exactly now is invalid, while a NotBefore equal to now passes.
        var now = DateTime.UtcNow;
        if (ExpiresAt <= now)
            return false;

        if (NotBefore.HasValue && NotBefore.Value > now)
            return false;

        return true;
    }

    public bool HasScope(string scope)
    {
        // "*" grants every scope; names compare case-sensitively.
        return Scopes.Contains(scope) || Scopes.Contains("*");
    }

    public TimeSpan GetRemainingLifetime()
    {
        var remaining = ExpiresAt - DateTime.UtcNow;
        // Clamped at zero, so an expired token yields TimeSpan.Zero rather than a negative span.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}

public class JwtTokenConfig
{
    public string SigningKey { get; set; } = string.Empty;
    public string Algorithm { get; set; } = "HS256";
    public string Issuer { get; set; } = "TorroZo.Kortex";
    public string Audience { get; set; } = "kortex-api";
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);
    public TimeSpan RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(30);
    public TimeSpan ServiceTokenLifetime { get; set; } = TimeSpan.FromHours(24);
    public TimeSpan ClockSkew { get; set; } = TimeSpan.FromMinutes(5);
    public bool ValidateAudience { get; set; } = true;
    public bool ValidateIssuer { get; set; } = true;
    public bool ValidateLifetime { get; set; } = true;
}
