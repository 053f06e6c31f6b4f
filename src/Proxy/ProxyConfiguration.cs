/*
 * Describes one proxy endpoint stored as an entity: its domain, zone, listen port, TLS, security
 * and cache settings, backends and routing rules, with optional protocol and mail conversion
 * blocks. Each RoutingRule carries its own path, method, header and query conditions, plus its own
 * backends, strategy, priority and optional rate limit.
 */
using TorroZo.Common.Kortex.Common;
using TorroZo.Common.Kortex.Dns;

namespace TorroZo.Common.Kortex.Proxy;

public class ProxyConfiguration : BaseEntity
{
    public string Name { get; set; }
    public string Domain { get; set; }
    public DbObjectId ZoneId { get; set; }
    public ProxyType Type { get; set; }
    public int ListenPort { get; set; }
    /// <summary>
    /// TlsConfig, LoadBalancing, Security, Cache, DefaultBackend and Transformation have no
    /// initializer, so they start as null despite their non-nullable types, and readers must check
    /// them.
    /// </summary>
    public ProxyTlsConfig TlsConfig { get; set; }
    public ProxyLoadBalancingConfig LoadBalancing { get; set; }
    public ProxySecurityConfig Security { get; set; }
    public ProxyCacheConfig Cache { get; set; }
    public ProxyBackend DefaultBackend { get; set; }
    public TransformationConfig Transformation { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    
    public int Priority { get; set; } = 100;
    public List<ProxyBackend> Backends { get; set; } = new();
    public HealthCheckConfig? HealthCheck { get; set; }
    public List<RoutingRule> RoutingRules { get; set; } = new();
    /// <summary>
    /// Defaults to RoundRobin, whereas RoutingRule.LoadBalancingStrategy has no initializer and
    /// takes the enum's zero value.
    /// </summary>
    public LoadBalancingStrategy LoadBalancingStrategy { get; set; } = LoadBalancingStrategy.RoundRobin;
    public ProtocolConversionConfig? ProtocolConversion { get; set; }
    public MailServerConversionConfig? MailServerConversion { get; set; }
}

public class ProxyTlsConfig
{
    public bool EnableTlsTermination { get; set; } = true;
    /// <summary>
    /// CertificateId is non-nullable here, unlike the nullable certificate ids in
    /// TlsConversionConfig.
    /// </summary>
    public DbObjectId CertificateId { get; set; }
    public TlsVersion MinimumTlsVersion { get; set; } = TlsVersion.Tls12;
    public List<string> CipherSuites { get; set; } = new();
    public bool EnableHttp2 { get; set; } = true;
    public bool EnableHttp3 { get; set; }
    public bool ForceHttpsRedirect { get; set; } = true;
    public HstsConfig? Hsts { get; set; }
}


public class RoutingRule
{
    public string Name { get; set; }
    public string PathPattern { get; set; }
    /// <summary>
    /// The default list holds only GET, POST, PUT and DELETE, so HEAD, PATCH and OPTIONS are
    /// excluded until added.
    /// </summary>
    public List<string> HttpMethods { get; set; } = new() { "GET", "POST", "PUT", "DELETE" }; // HTTP methods to match
    public Dictionary<string, string> HeaderConditions { get; set; } = new(); // Header name -> value pattern
    public Dictionary<string, string> QueryConditions { get; set; } = new(); // Query parameter name -> value pattern
    public List<ProxyBackend> Backends { get; set; } = new();
    public LoadBalancingStrategy LoadBalancingStrategy { get; set; }
    public int Priority { get; set; } = 100;
    public bool Enabled { get; set; } = true;
    public RateLimitConfig? RateLimit { get; set; } // Rate limiting per route
}
