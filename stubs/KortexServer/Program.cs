// Stand-in for the Kortex configuration server, which can't be had here: it serves the one endpoint
// that ConfigurationClientService calls, checking the client against the clients in appsettings.json
// and answering with the neuron's configuration from configuration.json, read anew on each request.
using System.Text.Json;
using System.Text.Json.Nodes;
using TorroZo.Common.Kortex.Configuration;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapPost("/api/configuration/get", (ConfigurationRequest request, IConfiguration configuration, IHostEnvironment environment) =>
{
    if (configuration.GetSection("Clients")[request.ClientId] != request.ClientSecret)
        return Results.Unauthorized();

    var neurons = JsonNode.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "configuration.json")))!;
    if (neurons[request.NeuronId] is not JsonObject environments)
        return Results.Ok(new ConfigurationResponse { ErrorMessage = $"Neuron '{request.NeuronId}' is not known" });
    if (environments[request.Environment] is not JsonObject neuronConfiguration)
        return Results.Ok(new ConfigurationResponse { ErrorMessage = $"Neuron '{request.NeuronId}' has no configuration for environment '{request.Environment}'" });

    var sections = request.RequestedSections;
    return Results.Ok(new ConfigurationResponse
    {
        Success = true,
        Configuration = neuronConfiguration.Deserialize<Dictionary<string, object>>()!
            .Where(section => sections.Count == 0 || sections.Contains(section.Key))
            .ToDictionary()
    });
});

app.Run();
