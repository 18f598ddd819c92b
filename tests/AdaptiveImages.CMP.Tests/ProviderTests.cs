using AdaptiveImages.CMP.Usage;
using AdaptiveImages.Core;
using AdaptiveImages.Providers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace AdaptiveImages.CMP.Tests;

[Collection(nameof(CmpServerCollection))]
public class ProviderTests(CmpServerFixture server) : IAsyncLifetime
{
    private IHost _host = default!;
    /// <summary>
    /// Resolve can give null; the null-forgiving operator rests on the host having registered
    /// "cmp".
    /// </summary>
    private IImageProvider Provider => ImageProviderFactory.Instance.Resolve("cmp")!;

    public async Task InitializeAsync() => _host = await server.StartHost();

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }

    [Fact]
    public void AddOptimizelyCmpRegistersTheProviderAndTheUsageService()
    {
        Assert.IsType<CmpImageProvider>(Provider);
        Assert.Contains(_host.Services.GetServices<IHostedService>(), service => service is CmpImageProviderHostedService);
        // An unregistered name gives null rather than an exception.
        Assert.Null(ImageProviderFactory.Instance.Resolve("other"));
    }

    [Fact]
    public void OptionsStartWithSearchAndNestTheFoldersWithAllEntries()
    {
        // Renders ids depth-first with children in parentheses after their parent, so a folder
        // with two children reads "cmp_f100(cmp_f100_all,cmp_f110(...))".
        static string Tree(IEnumerable<IImageProviderOption> options) =>
            string.Join(",", options.Select(option => option.Id + (option.Children?.Count > 0 ? "(" + Tree(option.Children) + ")" : "")));

        var options = Provider.Options;

        // The search option comes first; only folders that have subfolders get an "_all" child
        // (cmp_f100_all, cmp_f110_all), while cmp_f111 and cmp_f200 have none.
        Assert.Equal("cmp_default,cmp_f100(cmp_f100_all,cmp_f110(cmp_f110_all,cmp_f111)),cmp_f200", Tree(options));
        Assert.Equal(ImageProviderOptionCapability.Search, options[0].Capabilities);
        // The same list instance comes back on a second read, so the options are built once and
        // reused.
        Assert.Same(options, Provider.Options);
    }

    /// <summary>
    /// "BLUE" finds a3, so text matching ignores case; cmp_f110 alone gives a1, while cmp_f100_all
    /// also takes in subfolders and gives a1, a2 and a6.
    /// </summary>
    [Theory]
    [InlineData("cmp_default", "BLUE", "a3")]
    [InlineData("cmp_default", "logo", "a1,a2")]
    [InlineData("cmp_f110", "", "a1")]
    [InlineData("cmp_f100_all", "", "a1,a2,a6")]
    [InlineData("cmp_f200", "kitchen", "a3")]
    public async Task SearchFiltersByTextAndFolderAndLeavesOutUnsupportedTypes(string optionId, string text, string expectedIds)
    {
        // The option is taken from the provider's own tree by id, so the test passes the exact
        // instance the provider built.
        var option = CmsHost.FindOption(Provider.Options, optionId)!;

        var assets = await Provider.SearchAsync(text, [option]);

        Assert.Equal(expectedIds, string.Join(",", assets.Select(asset => asset.Id)));
    }

    [Fact]
    public async Task SearchGivesALaterPageAndNeedsACmpOption()
    {
        // With subfolders f100 yields a1, a2 and a6; at two per page, page 1 holds a1 and a2 and
        // page 2 holds only a6, which shows pages count from 1.
        var option = new CmpImageProviderOption { FolderId = "f100", IncludeSubfolders = true, SearchResultPageSize = 2 };

        var page = await Provider.SearchAsync(null, [option], 2);

        Assert.Equal("a6", Assert.Single(page).Id);
        // With two options, "teapot" matches only a3, which comes from the f200 option.
        Assert.Equal("a3", Assert.Single(await Provider.SearchAsync("teapot", [option, CmsHost.FindOption(Provider.Options, "cmp_f200")!])).Id);
        // An option that is not a CmpImageProviderOption, or no option at all, is refused.
        await Assert.ThrowsAsync<AdaptiveImagesException>(() => Provider.SearchAsync("logo", [new ImageProviderOption()]));
        await Assert.ThrowsAsync<AdaptiveImagesException>(() => Provider.SearchAsync("logo"));
    }

    [Fact]
    public async Task GetAsyncGivesTheMetadataAndRefusesAnUnknownId()
    {
        var asset = (await Provider.GetAsync("a3"))!;

        Assert.Equal(("teapot.png", "A blue teapot", "Studio photo", 2, 1, 70L), (asset.Name, asset.Description, asset.Copyright, asset.Width, asset.Height, asset.Filesize));
        Assert.Equal(["product", "kitchen"], asset.Keywords!);
        Assert.Equal($"{server.Address}/files/teapot.png?width=150", asset.Thumbnail);
        Assert.Equal("teapot.png", asset.Filename);
        Assert.Null((await Provider.GetAsync("a4"))!.Filename);
        // ThrowsAsync<Exception> requires that exact type, so the failure is a plain Exception and
        // not a subclass.
        var error = await Assert.ThrowsAsync<Exception>(() => Provider.GetAsync("unknown"));
        Assert.Equal("Failed to retrieve asset metadata.", error.Message);
    }

    [Fact]
    public async Task AnAssetWithoutTagsIsReadAndFoundOnceItExists()
    {
        await Assert.ThrowsAsync<Exception>(() => Provider.GetAsync("a7"));
        // A copy of a3 with no tags, added to the shared store; the finally block removes it so
        // other tests' expected lists stay the same.
        server.Data.Images.Add(server.Data.Image("a3")! with { Id = "a7", Title = "untagged.png", Tags = null });
        try
        {
            // Null tags come through as null Keywords, not as an empty list.
            Assert.Null((await Provider.GetAsync("a7"))!.Keywords);
            Assert.Equal("a7", Assert.Single(await Provider.SearchAsync("untagged", [Provider.Options[0]])).Id);
        }
        finally
        {
            server.Data.Images.RemoveAll(image => image.Id == "a7");
        }
    }

    [Fact]
    public async Task GetUrlAsyncAndDownloadAsyncGiveTheImage()
    {
        Assert.Equal($"{server.Address}/files/mug.gif", await Provider.GetUrlAsync("a4"));

        var data = (await Provider.DownloadAsync("a4"))!;

        Assert.Equal("image/gif", data.MimeType);
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "CmpServerContent", "data", "mug.gif")), data.Bytes);
        // An unknown id fails in the HTTP layer with HttpRequestException, not with the metadata
        // error seen in GetAsync.
        await Assert.ThrowsAsync<HttpRequestException>(() => Provider.DownloadAsync("unknown"));
    }

    [Fact]
    public async Task WritesAreRefused()
    {
        await Assert.ThrowsAsync<NotSupportedException>(() => Provider.UpdateAsync(new ImageProviderAsset()));
        await Assert.ThrowsAsync<NotSupportedException>(() => Provider.UploadAsync(new ImageProviderAsset(), new ImageProviderAssetData()));
    }
}
