using AdaptiveImages.Models;
using EPiServer;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Globalization;
using Xunit;

namespace AdaptiveImages.CMP.Tests;

[Collection(nameof(CmpServerCollection))]
public class UsageTests(CmpServerFixture server)
{
    /// <summary>
    /// Shared across tests; tests run one at a time, so plain increments never collide.
    /// </summary>
    private static int _lastContentId = 100;

    private static void Publish(IHost host, int contentId, params string[] assetIds)
    {
        var content = new BasicContent { ContentLink = new ContentReference(contentId), Name = $"Page {contentId}" };
        // The Large image names a6 under another provider; Usages also queries a6, so a record
        // made for it would show up.
        content.Property["Hero"] = new AdaptiveImage { Small = new SingleImage { Provider = "cmp", Id = assetIds.ElementAtOrDefault(0) }, Large = new SingleImage { Provider = "other", Id = "a6" } };
        foreach (var assetId in assetIds.Skip(1))
            content.Property[$"Image {assetId}"] = new SingleImage { Provider = "cmp", Id = assetId };
        host.Services.GetRequiredService<ContentStore>().Publish(content);
    }

    /// <summary>
    /// The match on "/{id}" includes the slash, so id 101 does not match a URI ending in 1101.
    /// </summary>
    private string Usages(int contentId) => string.Join(",", server.Data.Lineages(["a1", "a2", "a3", "a4", "a6"])
        .Where(lineage => lineage.Uri!.EndsWith($"/{contentId}")).Select(lineage => lineage.AssetId).Order());

    [Fact]
    public async Task PublishingRecordsOneUsageForEachCmpAsset()
    {
        using var host = await server.StartHost("--Cmp:ReportUsage=true");
        var contentId = ++_lastContentId;

        Publish(host, contentId, "a1", "a3");
        // Publishing the same content twice still leaves one record per asset.
        Publish(host, contentId, "a1", "a3");

        Assert.Equal("a1,a3", Usages(contentId));
        Assert.All(server.Data.Lineages(["a1"]).Where(lineage => lineage.Uri!.EndsWith($"/{contentId}")),
            lineage => Assert.Matches($"^{CmpClient.LINEAGE_NAME_PREFIX}.* \\[Page {contentId}\\]$", lineage.Name));
    }

    [Fact]
    public async Task PublishingRemovesUsagesNoLongerUsedAndDuplicates()
    {
        using var host = await server.StartHost("--Cmp:ReportUsage=true");
        var contentId = ++_lastContentId;
        Publish(host, contentId, "a1", "a2");
        var first = server.Data.Lineages(["a1"]).Single(lineage => lineage.Uri!.EndsWith($"/{contentId}"));
        // Adds a second lineage that copies the first, so the next publish must remove the
        // duplicate along with a2, which is no longer used.
        server.Data.AddLineage("a1", first);

        Publish(host, contentId, "a1");

        Assert.Equal("a1", Usages(contentId));
        // The original record is the one kept, checked by its id.
        Assert.Equal(first.Id, server.Data.Lineages(["a1"]).Single(lineage => lineage.Uri!.EndsWith($"/{contentId}")).Id);
    }

    [Fact]
    public async Task PublishingRecordsTheRegionalLanguageBranchInTheUsageUri()
    {
        using var host = await server.StartHost("--Cmp:ReportUsage=true");
        var contentId = ++_lastContentId;
        var content = new BasicContent { ContentLink = new ContentReference(contentId), Name = "Regional", Language = CultureInfo.GetCultureInfo("en-GB") };
        content.Property["Image"] = new SingleImage { Provider = "cmp", Id = "a1" };

        host.Services.GetRequiredService<ContentStore>().Publish(content);

        // The URI path is /edit/{culture}/{id}, and it keeps the regional en-GB rather than the
        // neutral en.
        Assert.EndsWith($"/edit/en-GB/{contentId}", server.Data.Lineages(["a1"]).Single(lineage => lineage.Uri!.EndsWith($"/{contentId}")).Uri);
    }

    [Fact]
    public async Task DeletingContentRemovesItsUsagesOnly()
    {
        using var host = await server.StartHost("--Cmp:ReportUsage=true");
        var contentId = ++_lastContentId;
        var otherId = ++_lastContentId;
        Publish(host, contentId, "a3", "a4");
        Publish(host, otherId, "a3");

        // a3 is used by both pages, so deleting one page must leave the other's a3 record.
        host.Services.GetRequiredService<ContentStore>().Delete(new ContentReference(contentId));

        Assert.Equal("", Usages(contentId));
        Assert.Equal("a3", Usages(otherId));
    }

    [Fact]
    public async Task NothingIsSentWhenReportUsageIsOff()
    {
        using var host = await server.StartHost("--Cmp:ReportUsage=false");
        var contentId = ++_lastContentId;
        Publish(host, contentId, "a1");
        // A record made beforehand; with reporting off, neither the publish nor the delete may
        // remove it, and a1 is never added.
        server.Data.AddLineage("a4", new Lineage(null, null, $"{CmpClient.LINEAGE_NAME_PREFIX} [kept]", $"http://127.0.0.1:5090/edit/en/{contentId}"));

        Publish(host, contentId, "a4");
        host.Services.GetRequiredService<ContentStore>().Delete(new ContentReference(contentId));

        Assert.Equal("a4", Usages(contentId));
    }
}
