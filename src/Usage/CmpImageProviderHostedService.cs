/*
 * Keeps CMP usage records for each content item in step with the CMP images it references. Once
 * started, it hooks the publish and deleting events. On publish it fetches existing usages for the
 * referenced asset IDs, reports missing ones, deletes duplicates beyond the first, then calls
 * ClearPreviousUsages. On deletion it gathers the content and its deleted descendants and deletes
 * each usage found for them. Both handlers return early when ReportUsage is off, block on the
 * async client, and log usage-call failures instead of throwing them into the CMS.
 */
namespace AdaptiveImages.CMP.Usage;

using System.Text.Json;
using AdaptiveImages.Core;
using AdaptiveImages.Models;
using AdaptiveImages.Providers;
using EPiServer;
using EPiServer.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

internal class CmpImageProviderHostedService : IHostedService
{
    private readonly IContentEvents _contentEvents;
    private readonly IContentLoader _contentLoader;
    private readonly ILogger<CmpImageProviderHostedService> _logger;
    private readonly ICmpSettings _cmpSettings;
    private readonly CmpClient _cmpClient;

    public CmpImageProviderHostedService(
        IContentEvents contentEvents,
        IContentLoader contentLoader,
        ICmpSettings cmpSettings,
        CmpClient cmpClient,
        ILogger<CmpImageProviderHostedService> logger)
    {
        _contentEvents = contentEvents;
        _contentLoader = contentLoader;
        _cmpSettings = cmpSettings;
        _cmpClient = cmpClient;
        _logger = logger;
    }

    /// <summary>
    /// Collects IDs only from images whose provider name resolves to a CmpImageProvider. Blank
    /// provider names and null IDs are dropped, and Distinct leaves one entry per asset even when
    /// it fills several slots. The result is deferred, so each enumeration runs the query again.
    /// </summary>
    private static IEnumerable<string> GetAllReferencedAssetIds(IContent content)
    {
        /**
        * This method collects unique asset IDs from the following sources:
        *
        * 1. AdaptiveImage blocks (Small, Medium, and Large properties)
        * 2. SingleImage blocks
        */
        var images = new List<SingleImage>();

        foreach (var adaptiveImageBlock in content.GetAdaptiveImageProperties())
        {
            images.Add(adaptiveImageBlock.Block.Small);
            images.Add(adaptiveImageBlock.Block.Medium);
            images.Add(adaptiveImageBlock.Block.Large);
        }

        foreach (var property in content.GetSingleImageProperties())
        {
            images.Add(property.Block);
        }

        return images
            .Where(singleImage => !string.IsNullOrWhiteSpace(singleImage.Provider) && ImageProviderFactory.Instance.Resolve(singleImage.Provider) is CmpImageProvider)
            .Select(singleImage => singleImage.Id)
            .OfType<string>()
            .Distinct();
    }

    private void OnContentPublished(object? sender, EPiServer.ContentEventArgs e)
    {
        try
        {
            if (!_cmpSettings.ReportUsage)
            {
                _logger.LogDebug("Asset usage reporting is disabled.");
                return;
            }

            // Only save events are checked for their next status; other event argument types carry
            // on.
            if (e is SaveContentEventArgs saveArgs && saveArgs.Transition.NextStatus != VersionStatus.Published)
            {
                _logger.LogDebug("Won't report asset usage for content with ID {ContentId} since it is not being published.", e.ContentLink.ID);
                return;
            }

            // An ID of zero is treated as invalid and is reported through the catch below.
            if (e.ContentLink.ID == 0)
            {
                throw new Exception("Content ID may not be zero for published content.");
            }

            var referencedAssetIds = GetAllReferencedAssetIds(e.Content);
            var usageUri = UsageUtils.GetContentUri(e.Content);
            // Fetches usages for this content URI and all referenced IDs in one call, then matches
            // them per asset below.
            var existingUsages = _cmpClient.GetUsages(usageUri, referencedAssetIds.ToArray()).GetAwaiter().GetResult();

            foreach (var assetId in referencedAssetIds)
            {
                var assetCurrentUsagesOnThisContent = existingUsages.Where(usage => usage.AssetId == assetId).ToList();

                // When one asset has several usages on this content, the first is kept and the
                // rest are deleted. Example: usages u1, u2 and u3 leave u1 and delete u2 and u3.
                if (assetCurrentUsagesOnThisContent.Count > 1)
                {
                    foreach (var duplicate in assetCurrentUsagesOnThisContent.Skip(1))
                    {
                        if (string.IsNullOrWhiteSpace(duplicate.Id))
                        {
                            _logger.LogWarning("Usage unexpectedly had no ID.");
                            continue;
                        }

                        _logger.LogDebug("Deleting usage of asset with ID {AssetId} from content with ID {ContentId}...", assetId, e.ContentLink.ID);
                        _cmpClient.DeleteUsage(assetId, duplicate.Id).GetAwaiter().GetResult();
                    }

                    continue;
                }
                else if (assetCurrentUsagesOnThisContent.Count == 0)
                {
                    // No usage exists yet, so one is reported; exactly one existing usage needs no
                    // change.
                    _logger.LogDebug("Reporting usage of asset with ID {AssetId} on content with ID {ContentId}...", assetId, e.ContentLink.ID);
                    _cmpClient.ReportUsage(assetId, e.Content).GetAwaiter().GetResult();
                }
            }

            // Runs after the per-asset pass, once for the whole content item.
            _cmpClient.ClearPreviousUsages(e.Content).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            // Any failure skips the remaining steps for this publish but is only logged, so the
            // publish itself goes on.
            _logger.LogError(exception, "Failed to report asset usages for content with ID {ContentId}", e.ContentLink.ID);
        }
    }

    private void OnDeletingContent(object? sender, EPiServer.DeleteContentEventArgs e)
    {
        if (!_cmpSettings.ReportUsage)
        {
            _logger.LogDebug("Asset usage reporting is disabled.");
            return;
        }

        // The event's content and a fresh load by ContentLink may both be added, so the same item
        // can appear twice. Deleted descendants that can no longer be loaded are skipped.
        var contentsToClearUsagesOn = new List<IContent>();

        if (e.Content != null)
        {
            contentsToClearUsagesOn.Add(e.Content);
        }

        if (!ContentReference.IsNullOrEmpty(e.ContentLink) && _contentLoader.TryGet<IContent>(e.ContentLink, out var existingContent))
        {
            contentsToClearUsagesOn.Add(existingContent);
        }

        foreach (var contentReference in e.DeletedDescendents)
        {
            if (_contentLoader.TryGet<IContent>(contentReference, out var deletedDescendent))
            {
                contentsToClearUsagesOn.Add(deletedDescendent);
            }
        }

        foreach (var contentToClearUsagesOn in contentsToClearUsagesOn)
        {
            // Each item has its own try, so one failure does not stop the rest.
            try
            {
                var referencedAssetIds = GetAllReferencedAssetIds(contentToClearUsagesOn);
                var usageUri = UsageUtils.GetContentUri(contentToClearUsagesOn);
                // Finds only usages under this content's URI for its current CMP asset IDs;
                // content with no CMP images passes an empty ID array.
                var usages = _cmpClient.GetUsages(usageUri, referencedAssetIds.ToArray()).GetAwaiter().GetResult();

                foreach (var usage in usages)
                {
                    if (string.IsNullOrWhiteSpace(usage.Id))
                    {
                        _logger.LogWarning("Usage unexpectedly had no ID.");
                        continue;
                    }

                    _logger.LogDebug("Clearing usage with ID {UsageId} on content with ID {ContentId}...", usage.Id, e.ContentLink.ID);
                    _cmpClient.DeleteUsage(usage.AssetId, usage.Id).GetAwaiter().GetResult();
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to clear usages for deleted content.");
            }
        }
    }

    /// <summary>
    /// Subscribes the handlers when the host starts; StopAsync removes the same delegates.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _contentEvents.PublishedContent += OnContentPublished;
        _contentEvents.DeletingContent += OnDeletingContent;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _contentEvents.PublishedContent -= OnContentPublished;
        _contentEvents.DeletingContent -= OnDeletingContent;
    }
}
