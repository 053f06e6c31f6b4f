/*
 * Tests ConfigurationClientService as resolved from a host that FakeKortex builds, so each HTTP
 * call reaches the recording handler instead of a network. The fetch tests check the posted
 * request and the null result on failure, and the constructor tests check the required identity
 * settings. The merge tests check how remote sections are flattened over local keys, and that a
 * failed fetch gives back the host's own configuration object.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Kortex.Configuration;

namespace TorroZo.Common.Kortex.Tests;

public class ConfigurationClientServiceTests
{
    /// <summary>
    /// A bare host name and one with the https scheme both lead to the same https URL, so the
    /// client adds the scheme when it is missing.
    /// </summary>
    [Theory]
    [InlineData("kortex.test")]
    [InlineData("https://kortex.test")]
    public async Task Fetch_PostsTheServiceIdentityToTheKortexServer(string kortexServer)
    {
        var settings = FakeKortex.LocalSettings();
        settings["torrozo:platform:kortexServer"] = kortexServer;
        var kortex = new FakeKortex(HttpStatusCode.OK, FakeKortex.Answer);
        using var host = kortex.BuildHost(settings);

        var response = await host.Services.GetRequiredService<ConfigurationClientService>().FetchConfigurationAsync(new() { "platform" });

        Assert.True(response!.Success);
        var (request, body) = Assert.Single(kortex.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("https://kortex.test/api/configuration/get", request.RequestUri!.ToString());
        Assert.Equal(("api", "api-client", "api-secret"), (body.NeuronId, body.ClientId, body.ClientSecret));
        // The sent environment is the DOTNET_ENVIRONMENT variable when the test process has one,
        // otherwise the configured environment setting.
        Assert.Equal(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Staging", body.Environment);
        Assert.Equal("platform", Assert.Single(body.RequestedSections));
    }

    [Fact]
    public async Task Fetch_GivesNullOnErrorStatusOrWithoutServer()
    {
        // A 500 status gives null rather than an exception.
        using var failing = new FakeKortex(HttpStatusCode.InternalServerError).BuildHost(FakeKortex.LocalSettings());
        Assert.Null(await failing.Services.GetRequiredService<ConfigurationClientService>().FetchConfigurationAsync());

        // Without a Kortex server setting the fetch gives null and sends nothing, as the empty
        // request list shows.
        var settings = FakeKortex.LocalSettings();
        settings.Remove("torrozo:platform:kortexServer");
        var kortex = new FakeKortex(HttpStatusCode.OK, FakeKortex.Answer);
        using var unset = kortex.BuildHost(settings);
        Assert.Null(await unset.Services.GetRequiredService<ConfigurationClientService>().FetchConfigurationAsync());
        Assert.Empty(kortex.Requests);
    }

    /// <summary>
    /// Each of the three identity settings is required: removing any one makes resolving the
    /// service throw, so the check runs when the service is constructed, before any fetch.
    /// </summary>
    [Theory]
    [InlineData("torrozo:neurons:current:neuronId")]
    [InlineData("torrozo:platform:iam:clientId")]
    [InlineData("torrozo:platform:iam:clientSecret")]
    public void Constructor_ThrowsWithoutServiceIdentity(string missing)
    {
        var settings = FakeKortex.LocalSettings();
        settings.Remove(missing);
        using var host = new FakeKortex(HttpStatusCode.OK).BuildHost(settings);

        Assert.Throws<InvalidOperationException>(() => host.Services.GetRequiredService<ConfigurationClientService>());
    }

    /// <summary>
    /// Remote JSON is flattened to colon-separated keys: array items become indexed keys, as
    /// servers yields :0 and :1, and a JSON null becomes an empty string that still overrides the
    /// local value.
    /// </summary>
    [Fact]
    public async Task FetchAndMerge_LaysFlattenedRemoteValuesOverLocalOnes()
    {
        var settings = FakeKortex.LocalSettings();
        settings["torrozo:platform:proxy"] = "local";
        using var host = new FakeKortex(HttpStatusCode.OK, FakeKortex.Answer).BuildHost(settings);

        var merged = await host.Services.GetRequiredService<ConfigurationClientService>().FetchAndMergeConfigurationAsync();

        // The remote region eu replaces the local value local.
        Assert.Equal("eu", merged["torrozo:platform:region"]);
        Assert.Equal(("a", "b"), (merged["torrozo:platform:servers:0"], merged["torrozo:platform:servers:1"]));
        Assert.Equal(string.Empty, merged["torrozo:platform:proxy"]);
        // Keys absent from the remote answer keep their local values.
        Assert.Equal("kept", merged["torrozo:local:only"]);
    }

    /// <summary>
    /// Covers both failure forms: a 200 answer whose success flag is false, and a 401 with an empty
    /// body.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"success":false,"errorMessage":"Neuron 'api' is not known"}""")]
    [InlineData(HttpStatusCode.Unauthorized, "")]
    public async Task FetchAndMerge_GivesBackLocalConfigurationWhenFetchFails(HttpStatusCode status, string answer)
    {
        using var host = new FakeKortex(status, answer).BuildHost(FakeKortex.LocalSettings());

        var merged = await host.Services.GetRequiredService<ConfigurationClientService>().FetchAndMergeConfigurationAsync();

        // Assert.Same shows the fallback is the host's IConfiguration instance itself, not a copy
        // of it.
        Assert.Same(host.Services.GetRequiredService<IConfiguration>(), merged);
    }
}
