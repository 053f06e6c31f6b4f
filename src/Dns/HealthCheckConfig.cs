/*
 * Health-check settings class and load-balancing strategy choices in the Dns namespace.
 */
namespace TorroZo.Common.Kortex.Dns;

public class HealthCheckConfig
{
}

public enum LoadBalancingStrategy
{
    RoundRobin
}
