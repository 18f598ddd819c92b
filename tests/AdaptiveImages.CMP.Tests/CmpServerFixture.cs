using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdaptiveImages.CMP.Tests;

/// <summary>Runs the CMP stand-in on a free loopback port, one lineage to a page.</summary>
public sealed class CmpServerFixture : IAsyncLifetime
{
    private WebApplication _server = default!;

    public string Address { get; private set; } = "";

    /// <summary>
    /// Resolved from the server's container on each read, so tests see and change the same store
    /// the server answers from.
    /// </summary>
    public CmpData Data => _server.Services.GetRequiredService<CmpData>();

    public async Task InitializeAsync()
    {
        _server = CmpServer.Create(["--urls=http://127.0.0.1:0", "--Cmp:LineagesPageSize=1"]);
        await _server.StartAsync();
        // Read only after StartAsync, because the port is not known until the server has bound.
        Address = _server.Urls.First();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>Builds and starts the example host against the stand-in, as its start does.</summary>
    public async Task<IHost> StartHost(params string[] settings)
    {
        var host = CmsHost.Build([
            $"--Cmp:GraphEndpoint={Address}/graphql",
            $"--Cmp:ApiBaseAddress={Address}/v3/",
            $"--Cmp:ApiAuthenticationEndpoint={Address}/o/oauth2/v1/token",
            "--Logging:LogLevel:Default=None",
            .. settings]);
        await host.StartAsync();
        return host;
    }
}

[CollectionDefinition(nameof(CmpServerCollection))]
public class CmpServerCollection : ICollectionFixture<CmpServerFixture>;
