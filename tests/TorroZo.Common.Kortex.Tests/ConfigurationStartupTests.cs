/*
 * Tests the start-up registration end to end: AddConfigurationStartup is applied through
 * FakeKortex.BuildHost, the host is started, and the host's IConfiguration is read afterwards. The
 * tests cover the merge of remote values into that configuration, the configuration setting that
 * overrides the FetchFromKortex option, and the sections passed through to the request. They also
 * cover how FailOnConfigurationError and Timeout decide whether a failed or slow fetch stops the
 * start.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TorroZo.Common.Kortex.Tests;

public class ConfigurationStartupTests
{
    /// <summary>
    /// After the start the remote region and array items are in the host configuration, while
    /// local-only keys remain.
    /// </summary>
    [Fact]
    public async Task Start_PutsRemoteValuesIntoTheHostConfiguration()
    {
        using var host = new FakeKortex(HttpStatusCode.OK, FakeKortex.Answer).BuildHost(FakeKortex.LocalSettings());

        await host.StartAsync();

        var configuration = host.Services.GetRequiredService<IConfiguration>();
        Assert.Equal("eu", configuration["torrozo:platform:region"]);
        Assert.Equal("b", configuration["torrozo:platform:servers:1"]);
        Assert.Equal("kept", configuration["torrozo:local:only"]);
    }

    /// <summary>
    /// The fetchFromKortex setting wins over the option: with the option false and no setting, no
    /// request is made and the region stays local; with the setting true, one request is made and
    /// the region becomes eu.
    /// </summary>
    [Theory]
    [InlineData(null, 0, "local")]
    [InlineData("true", 1, "eu")]
    public async Task FetchFromKortexFalse_SendsNoRequestUnlessTheSettingSaysSo(string? setting, int requests, string region)
    {
        var settings = FakeKortex.LocalSettings();
        // Assigning null keeps the key present with no value, so the configuration reads it as
        // null.
        settings["torrozo:platform:fetchFromKortex"] = setting;
        var kortex = new FakeKortex(HttpStatusCode.OK, FakeKortex.Answer);
        using var host = kortex.BuildHost(settings, options => options.FetchFromKortex = false);

        await host.StartAsync();

        Assert.Equal(requests, kortex.Requests.Count);
        Assert.Equal(region, host.Services.GetRequiredService<IConfiguration>()["torrozo:platform:region"]);
    }

    [Fact]
    public async Task Start_RequestsTheConfiguredSections()
    {
        var kortex = new FakeKortex(HttpStatusCode.OK, FakeKortex.Answer);
        // The configured sections are sent in the order given.
        using var host = kortex.BuildHost(FakeKortex.LocalSettings(), options => options.RequestedSections = new() { "platform", "features" });

        await host.StartAsync();

        Assert.Equal(new[] { "platform", "features" }, Assert.Single(kortex.Requests).Body.RequestedSections);
    }

    /// <summary>
    /// A 503 fetch makes StartAsync throw InvalidOperationException only when
    /// FailOnConfigurationError is true; in both cases the region keeps its local value.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task FailedFetch_StopsTheStartOnlyWithFailOnConfigurationError(bool failOnError)
    {
        using var host = new FakeKortex(HttpStatusCode.ServiceUnavailable).BuildHost(
            FakeKortex.LocalSettings(), options => options.FailOnConfigurationError = failOnError);

        // The task is captured before awaiting so that the same call can be asserted either to
        // throw or to finish.
        var start = host.StartAsync();

        if (failOnError)
            await Assert.ThrowsAsync<InvalidOperationException>(() => start);
        else
            await start;
        Assert.Equal("local", host.Services.GetRequiredService<IConfiguration>()["torrozo:platform:region"]);
    }

    /// <summary>
    /// The handler waits ten seconds but honours cancellation, so a 200 ms Timeout cancels the
    /// request; with FailOnConfigurationError set, that cancellation comes out as
    /// InvalidOperationException from StartAsync.
    /// </summary>
    [Fact]
    public async Task Timeout_BoundsTheRequestToKortex()
    {
        var slowKortex = new FakeKortex(async cancellationToken =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(FakeKortex.Answer) };
        });
        using var host = slowKortex.BuildHost(FakeKortex.LocalSettings(), options =>
        {
            options.Timeout = TimeSpan.FromMilliseconds(200);
            options.FailOnConfigurationError = true;
        });

        await Assert.ThrowsAsync<InvalidOperationException>(() => host.StartAsync());
    }
}
