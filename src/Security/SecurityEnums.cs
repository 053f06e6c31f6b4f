/*
 * Status and type enumerations for API keys, JWT tokens, sessions, certificates, ACME challenges
 * and security rules.
 */
namespace TorroZo.Common.Kortex.Security;

public enum ApiKeyStatus
{
    Active
}

public enum JwtTokenStatus
{
    Active
}

public enum JwtTokenType
{
}

public enum SessionStatus
{
    Active,
    Terminated
}

public enum SessionType
{
}

public enum CertificateType
{
}

public enum CertificateStatus
{
}

public enum AcmeChallengeType
{
}

public enum SecurityRuleType
{
}
