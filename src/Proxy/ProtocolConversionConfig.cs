/*
 * Holds the settings for converting traffic from one protocol to another, such as mail or raw TCP
 * into HTTP calls, and the per-protocol command and status tables used for mail.
 * ProtocolConversionConfig combines a source and target protocol, lists of rewrite rules, session
 * tracking and TLS options. It also carries a ProtocolConversionMatrix, whose lookups say which
 * source-to-target pairs are allowed. Each collection and nested object starts as a fresh instance
 * per config. The mail classes map protocol command verbs to lowercase route names, and map HTTP
 * status codes back to protocol replies.
 */
using TorroZo.Common.Kortex.Common;

namespace TorroZo.Common.Kortex.Proxy;

/// <summary>
/// Configuration for protocol conversion (e.g., Mail to HTTP)
/// </summary>
public class ProtocolConversionConfig
{
    public bool Enabled { get; set; }
    public ProtocolType SourceProtocol { get; set; }
    /// <summary>
    /// SourceProtocol has no initializer, so it takes the enum's zero value, while the target
    /// defaults to Http.
    /// </summary>
    public ProtocolType TargetProtocol { get; set; } = ProtocolType.Http;
    public Dictionary<string, object> ConversionSettings { get; set; } = new();
    /// <summary>
    /// Both rule lists start empty and keep insertion order; each rule's Priority and Enabled are
    /// plain data on that rule.
    /// </summary>
    public List<TransformationRule> RequestTransformations { get; set; } = new();
    public List<TransformationRule> ResponseTransformations { get; set; } = new();
    public SessionManagementConfig SessionManagement { get; set; } = new();
    public int BufferSize { get; set; } = 8192; // 8KB default buffer
    public int ConversionTimeoutSeconds { get; set; } = 30;
    
    /// <summary>
    /// TLS configuration for protocol conversion
    /// </summary>
    public TlsConversionConfig TlsConfig { get; set; } = new();
    
    /// <summary>
    /// Protocol conversion capabilities matrix
    /// </summary>
    public ProtocolConversionMatrix ConversionMatrix { get; set; } = new();
}


public class TlsConversionConfig
{
    public bool EnableTlsTermination { get; set; }
    public bool EnableTlsInitiation { get; set; }
    /// <summary>
    /// Both certificate ids are nullable, so a config with termination or initiation turned on may
    /// still carry no certificate; by default the version range runs from Tls12 to Tls13 and
    /// CipherSuites starts empty.
    /// </summary>
    public DbObjectId? TerminationCertificateId { get; set; }
    public DbObjectId? InitiationCertificateId { get; set; }
    
    /// <summary>
    /// Minimum TLS version for secure connections
    /// </summary>
    public TlsVersion MinimumTlsVersion { get; set; } = TlsVersion.Tls12;
    
    /// <summary>
    /// Maximum TLS version for secure connections
    /// </summary>
    public TlsVersion MaximumTlsVersion { get; set; } = TlsVersion.Tls13;
    
    /// <summary>
    /// Cipher suites for TLS connections
    /// </summary>
    public List<string> CipherSuites { get; set; } = new();
    
    /// <summary>
    /// Whether to verify server certificates
    /// </summary>
    public bool VerifyServerCertificate { get; set; } = true;
    
    /// <summary>
    /// Whether to allow self-signed certificates
    /// </summary>
    public bool AllowSelfSignedCertificates { get; set; } = false;
}

/// <summary>
/// Table of allowed conversions, keyed by source protocol, where each source lists the targets it
/// may become. Lookups go one way only: Smtp lists Http, but Http lists only Https, Http2 and
/// Http3, so Http to Smtp is unsupported. No source lists itself, so a same-protocol pair such as
/// Tcp to Tcp is unsupported. The initializer uses indexer assignment, so a repeated key would
/// overwrite the earlier entry instead of throwing.
/// </summary>
public class ProtocolConversionMatrix
{
    /// <summary>
    /// Supported protocol conversions
    /// </summary>
    public Dictionary<ProtocolType, List<ProtocolType>> SupportedConversions { get; set; } = new()
    {
        // TCP/UDP can be converted to application protocols
        [ProtocolType.Tcp] = new() { ProtocolType.Http, ProtocolType.Https, ProtocolType.Smtp, ProtocolType.Smtps, ProtocolType.Imap, ProtocolType.Imaps, ProtocolType.Pop3, ProtocolType.Pop3s, ProtocolType.Ftp, ProtocolType.Ftps, ProtocolType.Ssh, ProtocolType.Telnet },
        [ProtocolType.Udp] = new() { ProtocolType.Http, ProtocolType.Https },
        
        // Mail protocols can be converted to HTTP and vice versa
        [ProtocolType.Smtp] = new() { ProtocolType.Http, ProtocolType.Https, ProtocolType.Smtps },
        [ProtocolType.Smtps] = new() { ProtocolType.Http, ProtocolType.Https, ProtocolType.Smtp },
        [ProtocolType.Imap] = new() { ProtocolType.Http, ProtocolType.Https, ProtocolType.Imaps },
        [ProtocolType.Imaps] = new() { ProtocolType.Http, ProtocolType.Https, ProtocolType.Imap },
        [ProtocolType.Pop3] = new() { ProtocolType.Http, ProtocolType.Https, ProtocolType.Pop3s },
        [ProtocolType.Pop3s] = new() { ProtocolType.Http, ProtocolType.Https, ProtocolType.Pop3 },
        
        // File transfer protocols
        [ProtocolType.Ftp] = new() { ProtocolType.Http, ProtocolType.Https, ProtocolType.Ftps, ProtocolType.Sftp },
        [ProtocolType.Ftps] = new() { ProtocolType.Http, ProtocolType.Https, ProtocolType.Ftp },
        [ProtocolType.Sftp] = new() { ProtocolType.Http, ProtocolType.Https },
        
        // Remote access protocols
        [ProtocolType.Ssh] = new() { ProtocolType.Http, ProtocolType.Https },
        [ProtocolType.Telnet] = new() { ProtocolType.Http, ProtocolType.Https },
        
        // HTTP variants
        [ProtocolType.Http] = new() { ProtocolType.Https, ProtocolType.Http2, ProtocolType.Http3 },
        [ProtocolType.Https] = new() { ProtocolType.Http, ProtocolType.Http2, ProtocolType.Http3 },
        
        // Database protocols
        [ProtocolType.Mysql] = new() { ProtocolType.Http, ProtocolType.Https },
        [ProtocolType.Postgresql] = new() { ProtocolType.Http, ProtocolType.Https },
        [ProtocolType.SqlServer] = new() { ProtocolType.Http, ProtocolType.Https }
    };
    
    /// <summary>
    /// Check if conversion is supported between protocols
    /// </summary>
    public bool IsConversionSupported(ProtocolType source, ProtocolType target)
    {
        // True only when the source is a key and its list holds the target: Udp to Https is true,
        // Udp to Smtp is false, and Http2 as a source is false because Http2 has no entry.
        return SupportedConversions.TryGetValue(source, out var targets) && 
               targets.Contains(target);
    }
    
    /// <summary>
    /// Get all supported target protocols for a source protocol
    /// </summary>
    public List<ProtocolType> GetSupportedTargets(ProtocolType source)
    {
        // For a known source this returns the stored list itself, so adding to or removing from
        // the result changes the matrix; an unknown source gets a new, detached empty list.
        return SupportedConversions.TryGetValue(source, out var targets) 
            ? targets 
            : new List<ProtocolType>();
    }
}

/// <summary>
/// Name, Pattern and Replacement have no initializer and start as null; a new rule is
/// case-sensitive, enabled and has priority 100, the same default priority used by
/// ProxyConfiguration, RoutingRule and SecurityRule.
/// </summary>
public class TransformationRule
{
    public string Name { get; set; }
    public string Pattern { get; set; } // Regex or simple string
    public string Replacement { get; set; }
    public bool UseRegex { get; set; }
    public bool CaseSensitive { get; set; } = true;
    public int Priority { get; set; } = 100;
    public bool Enabled { get; set; } = true;
}

public class SessionManagementConfig
{
    public bool Enabled { get; set; } = true;
    public int SessionTimeoutSeconds { get; set; } = 300; // 5 minutes
    public int MaxConcurrentSessions { get; set; } = 1000;
    public SessionStorageType StorageType { get; set; } = SessionStorageType.Memory;
    /// <summary>
    /// The default pattern matches the word session followed by one or more colons or whitespace
    /// characters, and captures an id made of letters, digits, hyphens and underscores; for
    /// "session: ab-12_x", group 1 is "ab-12_x".
    /// </summary>
    public string SessionIdPattern { get; set; } = @"session[:\s]+([a-zA-Z0-9\-_]+)";
    public bool UseRegexForSessionId { get; set; } = true;
}

public class MailServerConversionConfig
{
    public SmtpToHttpConfig Smtp { get; set; } = new();
    public ImapToHttpConfig Imap { get; set; } = new();
    public Pop3ToHttpConfig Pop3 { get; set; } = new();
}

public class SmtpToHttpConfig
{
    public string BaseUrl { get; set; } = "/api/protocol/smtp";
    /// <summary>
    /// Keys are uppercase verbs and the dictionary uses the default case-sensitive comparer, so
    /// looking up "ehlo" misses unless the verb is uppercased first.
    /// </summary>
    public Dictionary<string, string> CommandMapping { get; set; } = new()
    {
        ["EHLO"] = "ehlo",
        ["HELO"] = "helo",
        ["MAIL"] = "mail",
        ["RCPT"] = "rcpt",
        ["DATA"] = "data",
        ["QUIT"] = "quit",
        ["RSET"] = "rset",
        ["NOOP"] = "noop",
        ["VRFY"] = "vrfy",
        ["EXPN"] = "expn",
        ["HELP"] = "help",
        ["AUTH"] = "auth"
    };
    /// <summary>
    /// Maps an HTTP status to an SMTP reply code, and several statuses share one reply: 403 and 404
    /// both give 550, while 500 and 503 both give 421. Codes not listed, such as 201 or 302, have
    /// no entry, so a lookup must handle the miss.
    /// </summary>
    public Dictionary<int, int> ResponseCodeMapping { get; set; } = new()
    {
        [200] = 250, // OK
        [400] = 500, // Bad Request
        [401] = 530, // Unauthorized
        [403] = 550, // Forbidden
        [404] = 550, // Not Found
        [500] = 421, // Internal Server Error
        [503] = 421  // Service Unavailable
    };
    public bool EnableCommandBuffering { get; set; } = true;
    public int MaxCommandBufferSize { get; set; } = 1048576; // 1MB
}

public class ImapToHttpConfig
{
    public string BaseUrl { get; set; } = "/api/protocol/imap";
    /// <summary>
    /// Only LOGIN is renamed, to authenticate; every other verb maps to its own lowercase form,
    /// with the same case-sensitive keys as the SMTP table.
    /// </summary>
    public Dictionary<string, string> CommandMapping { get; set; } = new()
    {
        ["LOGIN"] = "authenticate",
        ["SELECT"] = "select",
        ["EXAMINE"] = "examine",
        ["CREATE"] = "create",
        ["DELETE"] = "delete",
        ["RENAME"] = "rename",
        ["SUBSCRIBE"] = "subscribe",
        ["UNSUBSCRIBE"] = "unsubscribe",
        ["LIST"] = "list",
        ["LSUB"] = "lsub",
        ["STATUS"] = "status",
        ["APPEND"] = "append",
        ["CHECK"] = "check",
        ["CLOSE"] = "close",
        ["EXPUNGE"] = "expunge",
        ["SEARCH"] = "search",
        ["FETCH"] = "fetch",
        ["STORE"] = "store",
        ["COPY"] = "copy",
        ["UID"] = "uid",
        ["CAPABILITY"] = "capability",
        ["NOOP"] = "noop",
        ["LOGOUT"] = "logout"
    };
    /// <summary>
    /// Each status maps to itself, so this table passes IMAP status words through unchanged unless
    /// a value is edited.
    /// </summary>
    public Dictionary<string, string> ResponseStatusMapping { get; set; } = new()
    {
        ["OK"] = "OK",
        ["NO"] = "NO",
        ["BAD"] = "BAD",
        ["BYE"] = "BYE",
        ["PREAUTH"] = "PREAUTH"
    };
    public bool EnableTagTracking { get; set; } = true;
    public int MaxTagLength { get; set; } = 32;
}

public class Pop3ToHttpConfig
{
    public string BaseUrl { get; set; } = "/api/protocol/pop3";
    public Dictionary<string, string> CommandMapping { get; set; } = new()
    {
        ["USER"] = "user",
        ["PASS"] = "pass",
        ["APOP"] = "apop",
        ["STAT"] = "stat",
        ["LIST"] = "list",
        ["RETR"] = "retr",
        ["DELE"] = "dele",
        ["NOOP"] = "noop",
        ["RSET"] = "rset",
        ["QUIT"] = "quit",
        ["TOP"] = "top",
        ["UIDL"] = "uidl",
        ["CAPA"] = "capa"
    };
    /// <summary>
    /// Unlike SMTP, the values here are reply strings rather than numeric codes; 400, 401 and 500
    /// all begin with -ERR and differ only in the text after it, and unlisted codes such as 404
    /// have no entry.
    /// </summary>
    public Dictionary<int, string> ResponseCodeMapping { get; set; } = new()
    {
        [200] = "+OK",
        [400] = "-ERR",
        [401] = "-ERR Authentication failed",
        [500] = "-ERR Server error"
    };
}
