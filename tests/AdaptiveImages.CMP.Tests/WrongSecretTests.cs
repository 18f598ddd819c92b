/*
 * With a wrong client secret the host still starts, but the cmp provider offers no options and a
 * metadata lookup throws a plain Exception.
 */
using AdaptiveImages.Providers;
using Xunit;

namespace AdaptiveImages.CMP.Tests;

[Collection(nameof(CmpServerCollection))]
public class WrongSecretTests(CmpServerFixture server)
{
    [Fact]
    public async Task AWrongSecretGivesNoOptionsAndNoMetadata()
    {
        using var host = await server.StartHost("--Cmp:ClientSecret=wrong");
        var provider = ImageProviderFactory.Instance.Resolve("cmp")!;

        Assert.Empty(provider.Options);
        await Assert.ThrowsAsync<Exception>(() => provider.GetAsync("a1"));
    }
}
