/*
 * Fetches configuration for the current neuron from a Kortex server over HTTP and layers it over
 * the local configuration. The constructor reads the neuron ID, environment and IAM client
 * credentials once and throws if a required one is absent, so a missing key fails when the service
 * is built rather than when it fetches. FetchAndMergeConfigurationAsync calls
 * FetchConfigurationAsync, which posts a JSON request and returns the parsed response or null. On
 * success the nested remote configuration is flattened into colon-separated keys under "torrozo"
 * and added as a source after the local one, so remote values win. Each failure path returns the
 * local configuration object itself.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;

namespace TorroZo.Common.Kortex.Configuration;

/// <summary>
/// Service for fetching configuration from Kortex server during application startup
/// </summary>
public class ConfigurationClientService
{
    /// <summary>
    /// Used with an absolute URL built from the kortexServer setting, so no base address is needed
    /// on this client.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<ConfigurationClientService> _logger;
    private readonly IConfiguration _configuration;
    
    private readonly string _neuronId;
    private readonly string _environment;
    private readonly string _clientId;
    private readonly string _clientSecret;

    public ConfigurationClientService(
        HttpClient httpClient,
        ILogger<ConfigurationClientService> logger,
        IConfiguration configuration)
    {
        _httpClient = httpClient;
        _logger = logger;
        _configuration = configuration;
        
        // Get service identification from configuration
        _neuronId = _configuration["torrozo:neurons:current:neuronId"] ?? 
                   _configuration["torrozo:neurons:current:neuron"] ?? 
                   throw new InvalidOperationException("Neuron ID not configured");
                   
        // The DOTNET_ENVIRONMENT variable takes precedence over the configured environment, and
        // with neither set "Development" is sent.
        _environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? 
                      _configuration["torrozo:neurons:current:environment"] ?? 
                      "Development";
                      
        _clientId = _configuration["torrozo:platform:iam:clientId"] ?? 
                   throw new InvalidOperationException("Client ID not configured");
                   
        // Sent in the request body together with the client ID on every fetch.
        _clientSecret = _configuration["torrozo:platform:iam:clientSecret"] ?? 
                       throw new InvalidOperationException("Client Secret not configured");
    }

    /// <summary>
    /// Fetches configuration from Kortex server during application startup
    /// </summary>
    /// <param name="sections">List of configuration sections to fetch</param>
    /// <returns>Configuration response or null if the request failed</returns>
    public async Task<ConfigurationResponse?> FetchConfigurationAsync(List<string>? sections = null)
    {
        try
        {
            // Read on each call rather than in the constructor, so a missing server key surfaces
            // here as an exception that the catch below turns into a null result.
            var kortexServer = _configuration["torrozo:platform:kortexServer"] ?? 
                              throw new InvalidOperationException("Kortex server not configured");
            
            // Ensure URL has proper protocol
            var kortexUrl = kortexServer;
            if (!kortexUrl.StartsWith("http"))
            {
                kortexUrl = "https://" + kortexServer;
            }

            // A null sections argument is sent as an empty list, never as null.
            var request = new ConfigurationRequest
            {
                NeuronId = _neuronId,
                Environment = _environment,
                ClientId = _clientId,
                ClientSecret = _clientSecret,
                RequestedSections = sections ?? new List<string>()
            };

            // Logs the server as configured, before any scheme was added.
            _logger.LogInformation("Fetching configuration for neuron {NeuronId} from {KortexServer}", 
                _neuronId, kortexServer);

            var jsonContent = new StringContent(
                JsonSerializer.Serialize(request),
                Encoding.UTF8,
                "application/json");

            // Network errors and client timeouts throw here and are caught below, giving null.
            using var response = await _httpClient.PostAsync($"{kortexUrl}/api/configuration/get", jsonContent);
            
            // A non-2xx status returns null without reading the body, so any error text the server
            // sent is not logged.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to fetch configuration. Status: {StatusCode}, Reason: {ReasonPhrase}",
                    response.StatusCode, response.ReasonPhrase);
                return null;
            }

            var responseJson = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets camelCase JSON bind to the PascalCase properties. A
            // body of literal null yields a null result.
            var configResponse = JsonSerializer.Deserialize<ConfigurationResponse>(responseJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A response with Success false is still returned to the caller, only logged here, and
            // FetchAndMergeConfigurationAsync then treats it as a failure.
            if (configResponse?.Success == true)
            {
                _logger.LogInformation("Successfully fetched configuration for neuron {NeuronId}", _neuronId);
            }
            else
            {
                _logger.LogError("Configuration fetch failed: {ErrorMessage}", configResponse?.ErrorMessage);
            }

            return configResponse;
        }
        catch (Exception ex)
        {
            // Catches everything, including the missing-server exception and JSON parse errors, so
            // callers only ever see null on failure.
            _logger.LogError(ex, "Error fetching configuration for neuron {NeuronId}", _neuronId);
            return null;
        }
    }

    /// <summary>
    /// Fetches configuration from Kortex and merges with local configuration
    /// </summary>
    /// <param name="sections">List of configuration sections to fetch</param>
    /// <returns>Merged configuration</returns>
    public async Task<IConfiguration> FetchAndMergeConfigurationAsync(List<string>? sections = null)
    {
        try
        {
            var remoteConfig = await FetchConfigurationAsync(sections);
            
            // A null response, Success false, or a missing Configuration payload all fall back.
            // Returning the very same local instance lets callers tell a fallback from a merge by
            // reference.
            if (remoteConfig?.Success != true || remoteConfig.Configuration == null)
            {
                _logger.LogWarning("Failed to fetch configuration, using local configuration only");
                return _configuration;
            }

            // Convert remote configuration to dictionary for merging
            var remoteConfigDict = new Dictionary<string, string?>();
            // Remote keys are rooted at "torrozo", so {"platform":{"x":1}} becomes
            // "torrozo:platform:x" = "1" and overrides that local key.
            FlattenConfiguration(remoteConfig.Configuration, remoteConfigDict, "torrozo");

            // Merge with local configuration
            var mergedConfiguration = new ConfigurationBuilder()
                .AddConfiguration(_configuration)  // Start with local config
                .AddInMemoryCollection(remoteConfigDict)  // Override with remote config
                .Build();

            // A new root is built from both sources, and the local IConfiguration is left
            // unchanged by this method.
            return mergedConfiguration;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error merging configuration for neuron {NeuronId}", _neuronId);
            // A failure while flattening or building also falls back to the local instance.
            return _configuration;
        }
    }

    /// <summary>
    /// Flattens nested configuration object into key-value pairs
    /// </summary>
    /// <param name="config">Configuration object</param>
    /// <param name="result">Result dictionary</param>
    /// <param name="prefix">Key prefix for nested objects</param>
    private void FlattenConfiguration(object config, Dictionary<string, string?> result, string prefix)
    {
        // A JsonElement is walked by FlattenJsonElement according to its ValueKind, and the
        // branches below handle plain CLR dictionaries and lists.
        if (config is JsonElement element)
        {
            FlattenJsonElement(element, result, prefix);
            return;
        }

        if (config is Dictionary<string, object> dict)
        {
            foreach (var kvp in dict)
            {
                // With an empty prefix the key is used bare, which avoids a leading colon.
                var key = string.IsNullOrEmpty(prefix) ? kvp.Key : $"{prefix}:{kvp.Key}";
                FlattenConfiguration(kvp.Value, result, key);
            }
        }
        else if (config is IEnumerable<object> enumerable)
        {
            // Items are keyed by zero-based position, so ["a","b"] under "x" becomes "x:0" = "a"
            // and "x:1" = "b".
            var index = 0;
            foreach (var item in enumerable)
            {
                var key = $"{prefix}:{index}";
                FlattenConfiguration(item, result, key);
                index++;
            }
        }
        else
        {
            // Strings land here because string is IEnumerable<char>, not IEnumerable<object>. Null
            // becomes an empty string.
            result[prefix] = config?.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// Flattens JSON element into key-value pairs
    /// </summary>
    private void FlattenJsonElement(JsonElement element, Dictionary<string, string?> result, string prefix)
    {
        // Kinds not listed, such as Undefined, add no key.
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    var key = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}:{property.Name}";
                    FlattenJsonElement(property.Value, result, key);
                }
                break;
                
            case JsonValueKind.Array:
                var arrayIndex = 0;
                foreach (var item in element.EnumerateArray())
                {
                    // Arrays use the same zero-based index segments as the CLR-list branch above.
                    var key = $"{prefix}:{arrayIndex}";
                    FlattenJsonElement(item, result, key);
                    arrayIndex++;
                }
                break;
                
            case JsonValueKind.String:
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                // Numbers keep their raw JSON text, so 1.50 stays "1.50", and strings give their
                // unescaped value.
                result[prefix] = element.ToString();
                break;
                
            case JsonValueKind.Null:
                // The key is still written, so a remote null overrides a local value with an empty
                // string instead of leaving it unchanged.
                result[prefix] = string.Empty;
                break;
        }
    }
}
