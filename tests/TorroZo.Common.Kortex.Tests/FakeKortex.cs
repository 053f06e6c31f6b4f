/*
 * Test double for the HTTP side of the configuration client: each request body is parsed into a
 * ConfigurationRequest and recorded before a canned or delayed answer is returned. Tests build a
 * host with BuildHost, resolve services from it, and then inspect Requests to see what was sent.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Common.Kortex.Tests;

/// <summary>
/// Answers the requests of the registered configuration client in place of the Kortex server, and
/// records them.
/// </summary>
internal sealed class FakeKortex : HttpMessageHandler
{
    /// <summary>
    /// Canned success answer: a platform section with a scalar, a two-item array and a JSON null,
    /// which the merge tests read back as region, servers:0 and servers:1, and an empty proxy
    /// value.
    /// </summary>
    public const string Answer = """{"success":true,"configuration":{"platform":{"region":"eu","servers":["a","b"],"proxy":null}}}""";

    private readonly Func<CancellationToken, Task<HttpResponseMessage>> _answer;

    /// <summary>
    /// Builds a new response with the given status and body on each call; the body defaults to an
    /// empty JSON object.
    /// </summary>
    public FakeKortex(HttpStatusCode status, string json = "{}")
        : this(_ => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json) }))
    {
    }

    /// <summary>
    /// Takes the token the client passes, so a delayed answer can be cancelled, as the timeout test
    /// needs.
    /// </summary>
    public FakeKortex(Func<CancellationToken, Task<HttpResponseMessage>> answer)
    {
        _answer = answer;
    }

    public List<(HttpRequestMessage Request, ConfigurationRequest Body)> Requests { get; } = new();

    /// <summary>
    /// The request is recorded before the answer is awaited, so calls that fail or time out are
    /// still counted.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = await request.Content!.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, JsonSerializer.Deserialize<ConfigurationRequest>(body)!));
        return await _answer(cancellationToken);
    }

    /// <summary>
    /// Returns a new dictionary on each call, so tests can add or remove keys without affecting
    /// other tests; it holds the identity, the server and the local values that merges are checked
    /// against.
    /// </summary>
    public static Dictionary<string, string?> LocalSettings() => new()
    {
        ["torrozo:neurons:current:neuronId"] = "api",
        ["torrozo:neurons:current:environment"] = "Staging",
        ["torrozo:platform:iam:clientId"] = "api-client",
        ["torrozo:platform:iam:clientSecret"] = "api-secret",
        ["torrozo:platform:kortexServer"] = "kortex.test",
        ["torrozo:platform:region"] = "local",
        ["torrozo:local:only"] = "kept"
    };

    /// <summary>
    /// Builds a host as a service builds one, with this handler under the registered configuration client.
    /// </summary>
    public IHost BuildHost(Dictionary<string, string?> settings, Action<ConfigurationStartupOptions>? options = null)
    {
        // DisableDefaults leaves out the default configuration sources, so only the given
        // in-memory settings reach the configuration.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddInMemoryCollection(settings);
        if (options is null)
            builder.Services.AddConfigurationStartup();
        else
            builder.Services.AddConfigurationStartup(options);
        // Every client from the HTTP client factory gets this handler as its primary handler, so
        // requests go to the fake.
        builder.Services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => this));
        return builder.Build();
    }
}
