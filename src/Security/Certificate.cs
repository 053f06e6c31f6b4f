/*
 * Stores a certificate with its encoded data, key, chain, validity window and metadata, plus
 * auto-renewal settings and a history of renewal attempts. ValidFrom and ValidTo are aliases over
 * NotBefore and NotAfter, so both names read and write one value. Each RenewalHistory entry
 * records the fingerprints before and after one attempt.
 */
using TorroZo.Common.Kortex.Common;

namespace TorroZo.Common.Kortex.Security;

public class Certificate : BaseEntity
{
    public string Name { get; set; }
    public string? CommonName { get; set; }
    public List<string> SubjectAlternativeNames { get; set; } = [];
    public CertificateType Type { get; set; }
    
    /// <summary>
    /// Stored under the field name certificateStatus rather than the property name.
    /// </summary>
    [DbField("certificateStatus")]
    public CertificateStatus Status { get; set; }
    
    public string? CertificateData { get; set; } // Base64 encoded certificate
    public string? PrivateKeyData { get; set; } // Encrypted private key
    public string? CertificateChain { get; set; } // Full certificate chain
    public int KeySize { get; set; } = 2048;
    public string? Issuer { get; set; }
    
    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime NotBefore { get; set; }
    
    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime NotAfter { get; set; }
    public string? Fingerprint { get; set; }
    public string? SerialNumber { get; set; }
    public string? SignatureAlgorithm { get; set; }
    
    public List<DbObjectId> AssociatedZones { get; set; } = new();
    public AutoRenewalConfig? AutoRenewal { get; set; }
    
    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? LastRenewalAttempt { get; set; }
    
    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? NextRenewalDate { get; set; }
    
    public int RenewalFailureCount { get; set; }
    public string? RenewalFailureReason { get; set; }

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? RenewalSuccessAt { get; set; }

    // Certificate data storage
    public byte[]? CertificateDataBytes { get; set; }
    public string? Thumbprint { get; set; }
    
    /// <summary>
    /// ExpiresAt is a separate stored value: setting NotAfter or ValidTo does not change it, so the
    /// two can disagree unless both are set.
    /// </summary>
    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime ExpiresAt { get; set; }
    public string? Comments { get; set; }
    public string? Domain { get; set; }
    public string? Subject { get; set; }
    
    /// <summary>
    /// Not stored itself; the getter and setter go straight to NotBefore, so the alias cannot drift
    /// from it.
    /// </summary>
    [DbFieldIgnore]
    public DateTime ValidFrom 
    { 
        get => NotBefore; 
        set => NotBefore = value; 
    }

    /// <summary>
    /// Likewise a pure alias over NotAfter.
    /// </summary>
    [DbFieldIgnore]
    public DateTime ValidTo 
    { 
        get => NotAfter; 
        set => NotAfter = value; 
    }

    /// <summary>
    /// This flag is independent of AutoRenewal.Enabled, which defaults to true on a new
    /// AutoRenewalConfig; the two are not kept in step.
    /// </summary>
    public bool AutoRenew { get; set; }
    public string? RenewalEmail { get; set; }
    public string? ChainData { get; set; }
    
    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// IssuedAt, CreatedAt and UpdatedAt all default to construction time.
    /// </summary>
    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
    
    // Renewal history tracking
    public List<RenewalHistory> RenewalHistory { get; set; } = new();
}

public class AutoRenewalConfig
{
    public bool Enabled { get; set; } = true;
    public int RenewalDaysBeforeExpiry { get; set; } = 30;
    public AcmeChallengeType ChallengeType { get; set; }
    public string? AcmeAccountKey { get; set; }
    public string? AcmeAccountEmail { get; set; }
    public string AcmeServerUrl { get; set; } = "https://acme-v02.api.letsencrypt.org/directory";
    public int MaxRenewalAttempts { get; set; } = 3;
    public bool EmailNotifications { get; set; } = true;
    public List<string> NotificationEmails { get; set; } = new();
}

/// <summary>
/// One renewal attempt, with a timestamp defaulting to creation time, a success flag, optional
/// error text, and the fingerprints of the new and previous certificates.
/// </summary>
public class RenewalHistory
{
    [DbDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? NewCertificateFingerprint { get; set; }
    public string? PreviousCertificateFingerprint { get; set; }
}
