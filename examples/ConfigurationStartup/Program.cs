// The host's part: register the start-up configuration, start the host, and print the settings
// under "torrozo" that the host's configuration holds once Kortex's values are merged in.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.Kortex.Configuration;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddConfigurationStartup();

using var host = builder.Build();
await host.StartAsync();

foreach (var (key, value) in host.Services.GetRequiredService<IConfiguration>().GetSection("torrozo").AsEnumerable())
{
    if (value != null)
        Console.WriteLine($"{key} = {value}");
}

await host.StopAsync();
