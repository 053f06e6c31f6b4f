using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TorroZo.Common.Kortex.Configuration;

/// <summary>
/// Hosted service that fetches configuration from Kortex during application startup
/// </summary>
public class ConfigurationStartupService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ConfigurationStartupService> _logger;
    private readonly IConfiguration _configuration;
    private readonly ConfigurationStartupOptions _options;

    public ConfigurationStartupService(
        IServiceProvider serviceProvider,
        ILogger<ConfigurationStartupService> logger,
        IConfiguration configuration,
        IOptions<ConfigurationStartupOptions> options)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _configuration = configuration;
        _options = options.Value;
    }

    /// <summary>
    /// Starts the configuration fetching process
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Any failure in this body is logged; startup continues with local configuration unless
        // FailOnConfigurationError is set, in which case the failure is thrown.
        try
        {
            _logger.LogInformation("Starting configuration fetch from Kortex server...");

            // Check if configuration fetching is enabled; the configuration key, where set, wins
            // over the option
            var fetchFromKortex = _configuration.GetValue<bool>("torrozo:platform:fetchFromKortex", _options.FetchFromKortex);
            if (!fetchFromKortex)
            {
                _logger.LogInformation("Configuration fetching from Kortex is disabled, using local configuration only");
                return;
            }

            // Get neuron ID from configuration
            var neuronId = GetNeuronId();
            // An ID found only through "name" or the application name passes this check, but the
            // client's constructor still throws without neuronId or neuron. The catch below
            // handles that.
            if (string.IsNullOrEmpty(neuronId))
            {
                _logger.LogWarning("Neuron ID not found, skipping configuration fetch from Kortex");
                return;
            }

            _logger.LogInformation("Fetching configuration for neuron: {NeuronId}", neuronId);

            // Create scope for ConfigurationClientService
            using var scope = _serviceProvider.CreateScope();
            var configClient = scope.ServiceProvider.GetRequiredService<ConfigurationClientService>();

            // Fetch and merge configuration
            var mergedConfig = await configClient.FetchAndMergeConfigurationAsync(_options.RequestedSections);

            // A failed fetch gives back the local configuration itself
            if (mergedConfig != _configuration)
            {
                _logger.LogInformation("Successfully fetched and merged configuration from Kortex for neuron: {NeuronId}", neuronId);
                
                // Update service-specific configurations
                UpdateConfigurationInServices(scope.ServiceProvider, mergedConfig);
            }
            else
            {
                _logger.LogWarning("Failed to fetch configuration from Kortex, using local configuration only");
                if (_options.FailOnConfigurationError)
                    throw new InvalidOperationException("Failed to fetch configuration from Kortex");
            }
        }
        catch (Exception ex)
        {
            // Unless FailOnConfigurationError is set, don't fail startup if Kortex is unavailable -
            // use local configuration
            _logger.LogError(ex, "Error during configuration startup process");
            if (_options.FailOnConfigurationError)
                throw;
        }
    }

    /// <summary>
    /// Stops the configuration service
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Configuration startup service stopped");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets neuron ID from configuration
    /// </summary>
    /// <returns>Neuron ID</returns>
    private string GetNeuronId()
    {
        // Try different configuration keys
        var neuronId = _configuration["torrozo:neurons:current:neuronId"] ??
                      _configuration["torrozo:neurons:current:neuron"] ??
                      _configuration["torrozo:neurons:current:name"];

        // Name matching is on the lower-cased name, and the first match wins. For example,
        // "Kortex.Api" contains "api" and maps to "api", not "kortex".
        if (string.IsNullOrEmpty(neuronId))
        {
            // Try to derive from application name
            var appName = _configuration["ApplicationName"] ??
                         Environment.GetEnvironmentVariable("DOTNET_APPLICATION_NAME") ??
                         AppDomain.CurrentDomain.FriendlyName;

            // Map common application names to neuron IDs
            neuronId = appName.ToLower() switch
            {
                var name when name.Contains("api") => "api",
                var name when name.Contains("kortex") => "kortex",
                var name when name.Contains("storage") => "storage",
                var name when name.Contains("backplane") => "runners-backplane",
                var name when name.Contains("datasync") => "runners-datasync",
                var name when name.Contains("healthcheck") => "runners-healthchecker",
                _ => null
            };
        }

        // An empty string means no ID was found, which StartAsync treats as a reason to skip the
        // fetch.
        return neuronId ?? string.Empty;
    }

    /// <summary>
    /// Updates configuration in all relevant services
    /// </summary>
    /// <param name="serviceProvider">Service provider</param>
    /// <param name="mergedConfig">Merged configuration</param>
    private void UpdateConfigurationInServices(IServiceProvider serviceProvider, IConfiguration mergedConfig)
    {
        try
        {
            // Writes each value that the merge changed into the host's configuration, which
            // services resolve as IConfiguration
            foreach (var (key, value) in mergedConfig.AsEnumerable().ToList())
            {
                if (value != null && _configuration[key] != value)
                    _configuration[key] = value;
            }

            _logger.LogInformation("Configuration updated in services");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating configuration in services");
        }
    }
}

/// <summary>
/// Extension methods for configuration startup
/// </summary>
public static class ConfigurationStartupExtensions
{
    /// <summary>
    /// Adds configuration startup service to the host
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <returns>Service collection</returns>
    public static IServiceCollection AddConfigurationStartup(this IServiceCollection services)
    {
        // Same registration as the second overload, with the default options.
        return services.AddConfigurationStartup(_ => { });
    }

    /// <summary>
    /// Adds configuration startup service with custom options
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configureOptions">Options configuration</param>
    /// <returns>Service collection</returns>
    public static IServiceCollection AddConfigurationStartup(
        this IServiceCollection services,
        Action<ConfigurationStartupOptions> configureOptions)
    {
        services.Configure(configureOptions);
        // The typed client is what StartAsync resolves; Timeout bounds its requests.
        services.AddHttpClient<ConfigurationClientService>((serviceProvider, client) =>
            client.Timeout = serviceProvider.GetRequiredService<IOptions<ConfigurationStartupOptions>>().Value.Timeout);
        services.AddHostedService<ConfigurationStartupService>();
        
        return services;
    }
}

/// <summary>
/// Configuration options for startup service
/// </summary>
public class ConfigurationStartupOptions
{
    /// <summary>
    /// Whether to fetch configuration from Kortex
    /// </summary>
    public bool FetchFromKortex { get; set; } = true;

    /// <summary>
    /// List of configuration sections to fetch
    /// </summary>
    public List<string> RequestedSections { get; set; } = new();

    /// <summary>
    /// Whether to fail startup if configuration fetch fails
    /// </summary>
    public bool FailOnConfigurationError { get; set; } = false;

    /// <summary>
    /// Configuration fetch timeout
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
}
