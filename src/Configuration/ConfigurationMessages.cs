namespace TorroZo.Common.Kortex.Configuration;

/// <summary>
/// Body that ConfigurationClientService posts to the Kortex server.
/// </summary>
public class ConfigurationRequest
{
    public string NeuronId { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    /// <summary>
    /// Top-level sections to return; empty asks for the whole configuration.
    /// </summary>
    public List<string> RequestedSections { get; set; } = new();
}

/// <summary>
/// Answer of the Kortex server.
/// </summary>
public class ConfigurationResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// The remote settings by top-level section; deserialised values are JsonElement.
    /// </summary>
    public Dictionary<string, object>? Configuration { get; set; }
}
