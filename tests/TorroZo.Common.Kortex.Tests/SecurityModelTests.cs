/*
 * Checks the behaviour of the security and proxy models through their public methods. It covers
 * the validity windows of API keys, JWT tokens and sessions, the allow lists and scope checks of
 * API keys, and session activity tracking. It also covers the certificate date aliases and which
 * protocol conversions the matrix reports.
 */
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Common.Kortex.Security;

namespace TorroZo.Common.Kortex.Tests;

public class SecurityModelTests
{
    /// <summary>
    /// An Active key with no expiry is valid; a key whose expiry is the current time or earlier is
    /// not.
    /// </summary>
    [Fact]
    public void ApiKey_IsValidWhileActiveAndBeforeExpiry()
    {
        Assert.True(new ApiKey { Status = ApiKeyStatus.Active }.IsValid());
        Assert.True(new ApiKey { Status = ApiKeyStatus.Active, ExpiresAt = DateTime.UtcNow.AddMinutes(1) }.IsValid());
        Assert.False(new ApiKey { Status = ApiKeyStatus.Active, ExpiresAt = DateTime.UtcNow }.IsValid());
    }

    [Fact]
    public void ApiKey_AllowsListedAddressesDomainsAndScopes()
    {
        // An empty IP allow list lets every address through.
        Assert.True(new ApiKey().IsIpAddressAllowed("203.0.113.5"));
        var key = new ApiKey { AllowedIpAddresses = { "203.0.113.5" }, AllowedDomains = { "example.com" }, Scopes = { "*" } };
        Assert.True(key.IsIpAddressAllowed("203.0.113.5"));
        // Addresses must match whole, so a longer address that shares a prefix is refused.
        Assert.False(key.IsIpAddressAllowed("203.0.113.50"));
        Assert.True(key.IsDomainAllowed("example.com"));
        // Domains match exactly or as a subdomain, ignoring case, but a name that merely ends with
        // the same text is refused.
        Assert.True(key.IsDomainAllowed("API.example.com"));
        Assert.False(key.IsDomainAllowed("badexample.com"));
        // The scope * grants any scope.
        Assert.True(key.HasScope("billing:write"));
    }

    [Fact]
    public void JwtToken_IsValidOnlyBetweenNotBeforeAndExpiry()
    {
        var token = new JwtToken { Status = JwtTokenStatus.Active, ExpiresAt = DateTime.UtcNow.AddHours(1), Scopes = { "read" } };
        Assert.True(token.IsValid());
        Assert.True(token.HasScope("read"));
        Assert.False(token.HasScope("write"));

        // A NotBefore in the future makes the token invalid even while it is Active and unexpired.
        token.NotBefore = DateTime.UtcNow.AddMinutes(5);
        Assert.False(token.IsValid());

        token.NotBefore = null;
        token.ExpiresAt = DateTime.UtcNow.AddSeconds(-1);
        Assert.False(token.IsValid());
        // The remaining lifetime of an expired token is zero, not negative.
        Assert.Equal(TimeSpan.Zero, token.GetRemainingLifetime());
    }

    [Fact]
    public void UserSession_TracksActivityTerminationAndAddressChanges()
    {
        var session = new UserSession { Status = SessionStatus.Active, IpAddress = "198.51.100.1", ExpiresAt = DateTime.UtcNow.AddHours(10) };
        // Passing an address updates LastIpAddress and calling without one keeps it; each call
        // adds one to RequestCount, from 0 to 2 here.
        session.UpdateActivity("198.51.100.2");
        session.UpdateActivity();
        Assert.Equal("198.51.100.2", session.LastIpAddress);
        Assert.Equal(2, session.RequestCount);
        // HasIpAddressChanged compares against IpAddress as set at creation, not against
        // LastIpAddress: the original address reports no change even after the session has moved.
        Assert.False(session.HasIpAddressChanged("198.51.100.1"));
        Assert.True(session.HasIpAddressChanged("198.51.100.2"));

        // ExtendExpiration sets the expiry to about now plus the given span instead of adding to
        // the old expiry, so ten hours ahead becomes about one hour ahead.
        session.ExtendExpiration(TimeSpan.FromHours(1));
        Assert.InRange(session.ExpiresAt, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddHours(1));
        Assert.True(session.IsValid());

        // Terminate sets the status to Terminated, which makes an unexpired session invalid.
        session.Terminate();
        Assert.Equal(SessionStatus.Terminated, session.Status);
        Assert.False(session.IsValid());
    }

    [Fact]
    public void Certificate_ValidityAliasesWriteNotBeforeAndNotAfter()
    {
        // NotBefore and NotAfter read back what ValidFrom and ValidTo set.
        var from = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var certificate = new Certificate { ValidFrom = from, ValidTo = from.AddDays(90) };
        Assert.Equal((from, from.AddDays(90)), (certificate.NotBefore, certificate.NotAfter));
    }

    [Fact]
    public void ProtocolConversionMatrix_AllowsOnlyListedDirections()
    {
        // Conversions are one-way: Smtp to Http is listed but not the reverse, and Http2 has no
        // targets at all, not even Http.
        var matrix = new ProtocolConversionMatrix();
        Assert.True(matrix.IsConversionSupported(ProtocolType.Smtp, ProtocolType.Http));
        Assert.False(matrix.IsConversionSupported(ProtocolType.Http, ProtocolType.Smtp));
        Assert.False(matrix.IsConversionSupported(ProtocolType.Http2, ProtocolType.Http));
        Assert.Empty(matrix.GetSupportedTargets(ProtocolType.Http2));
    }
}
