/*
 * Settings classes for a proxy: load balancing, security, caching, backends, transformations, HSTS
 * and rate limiting.
 */
namespace TorroZo.Common.Kortex.Proxy;

public class ProxyLoadBalancingConfig
{
}

public class ProxySecurityConfig
{
}

public class ProxyCacheConfig
{
}

public class ProxyBackend
{
}

public class TransformationConfig
{
}

public class HstsConfig
{
}

public class RateLimitConfig
{
}
