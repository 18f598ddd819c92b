/*
 * Exposes the CMP asset library as an image provider: editors pick from cached folder options,
 * search through the graph client, and fetch metadata, URLs and bytes through the REST client. The
 * Options tree is built from the folder list, starts with a search-only entry, and is cached for
 * 30 minutes of sliding inactivity. SearchAsync reads the folder and subfolder flag from the last
 * option it is given. GetAsync caches each asset's metadata for 30 seconds, and a shared semaphore
 * lets only one of its metadata fetches run at a time. Updating and uploading are refused.
 */
using AdaptiveImages.Core;
using AdaptiveImages.Providers;
using AdaptiveImages.Providers.AlternateText;
using EPiServer;
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Logging;

namespace AdaptiveImages.CMP;

public class CmpImageProvider : IImageProvider
{
    /// <summary>
    /// Static service locators: the provider is created with new at registration, so it resolves
    /// its services through these instead of a constructor.
    /// </summary>
    private static readonly Injected<CmpClient> _apiClient = default!;
    private static readonly Injected<AdaptiveImages.CMP.Graph.GraphClient> _graphClient = default!;
    private static readonly Injected<IObjectInstanceCache> _cache = default!;
    private static readonly Injected<ILogger<CmpImageProvider>> _logger = default!;
    /// <summary>
    /// Static, so it is shared by every instance; with a count of one, metadata fetches inside
    /// GetAsync run one at a time.
    /// </summary>
    private static readonly SemaphoreSlim _metadataSemaphore = new SemaphoreSlim(1, 1);
    private const int DEFAULT_RESULT_PAGE_SIZE = 20;
    public const int OptionsCacheInMinutes = 30;

    public string Name => "cmp";
    public string DisplayName => "Optimizely CMP";
    public ImageProviderMetaDataProperty MetadataProperties => ImageProviderMetaDataProperty.Description | ImageProviderMetaDataProperty.Copyright | ImageProviderMetaDataProperty.Keywords;
    public IList<IImageProviderOption> Options
    {
        get
        {
            try
            {
                // On a miss, ReadStrategy.Wait has the list built once. The key is fixed, so all
                // callers share one cached tree until 30 minutes pass without a read.
                return _cache.Service.ReadThrough(
                    "AdaptiveImages_CmpProviderOptions",
                    () =>
                    {
                        var options = new List<IImageProviderOption>();

                        _logger.Service.LogDebug("Fetching CMP image provider options...");
                        // The first entry has no FolderId and can only search.
                        options.Add(new CmpImageProviderOption
                        {
                            Id = Name + "_default",
                            DisplayName = "🔎",
                            Capabilities = ImageProviderOptionCapability.Search,
                            SearchResultPageSize = DEFAULT_RESULT_PAGE_SIZE
                        });

                        // Blocks on the folder request because both the getter and the cache
                        // factory are synchronous.
                        var folders = _apiClient.Service.GetFolders().GetAwaiter().GetResult();
                        options.AddRange(folders.Select(CreateOption));

                        return options;
                    },
                    (_) => new CacheEvictionPolicy(TimeSpan.FromMinutes(OptionsCacheInMinutes), CacheTimeoutType.Sliding),
                    ReadStrategy.Wait
                );
            }
            catch (Exception e)
            {
                // A failed folder request or mapping gives editors an empty option
                // list instead of an error.
                _logger.Service.LogError(e, "Failed to retrieve CMP image provider options.");
                return Array.Empty<IImageProviderOption>();
            }
        }
    }

    /// <summary>
    /// Recursively maps a folder and its descendants. Example: folder 7 with one child 8 gives
    /// option cmp_7, with children cmp_7_all (folder 7 plus subfolders) and cmp_8. Folder 8 has no
    /// children, so it gets no 'all' entry and an empty Children list.
    /// </summary>
    private CmpImageProviderOption CreateOption(CmpFolder folder)
    {
        var children = folder.Children.Select(CreateOption).Cast<IImageProviderOption>().ToList();

        if (children.Count > 0)
        {
            // Inserted at index 0 so the 'all' entry heads the child list.
            children.Insert(0, new CmpImageProviderOption
            {
                Id = Name + "_" + folder.Id + "_all",
                FolderId = folder.Id,
                IncludeSubfolders = true,
                DisplayName = "📂",
                Capabilities = ImageProviderOptionCapability.Browse | ImageProviderOptionCapability.Search,
                SearchResultPageSize = DEFAULT_RESULT_PAGE_SIZE
            });
        }

        return new CmpImageProviderOption
        {
            Id = Name + "_" + folder.Id,
            FolderId = folder.Id,
            IncludeSubfolders = false,
            DisplayName = folder.Name,
            Capabilities = ImageProviderOptionCapability.Browse | ImageProviderOptionCapability.Search,
            SearchResultPageSize = DEFAULT_RESULT_PAGE_SIZE,
            Children = children
        };
    }

    /// <summary>
    /// Makes two round trips: metadata to find the image URL, then the bytes. A missing asset or
    /// URL throws before any download.
    /// </summary>
    public async Task<IImageProviderAssetData?> DownloadAsync(string id)
    {
        _logger.Service.LogDebug("Downloading asset with ID '{id}' from CMP...", id);

        var asset = await _apiClient.Service.Get(id) ?? throw new Exception("Invalid asset ID.");
        var bytes = await _apiClient.Service.Download(asset.Url ?? throw new Exception("No image URL."));

        return new ImageProviderAssetData
        {
            MimeType = asset.MimeType,
            Bytes = bytes
        };
    }

    public async Task<IImageProviderAsset?> GetAsync(string id)
    {
        // The key includes the ID, so each asset is cached separately for 30 seconds of sliding
        // inactivity.
        var cacheKey = $"{Name}_{nameof(GetAsync)}_{id}";
        return await _cache.Service.ReadThrough(
            cacheKey,
            async () =>
            {
                // Taken inside the factory, so only cache misses wait on it; the finally releases
                // it on both paths.
                await _metadataSemaphore.WaitAsync();

                try
                {
                    _logger.Service.LogDebug("Retrieving metadata for asset with ID '{id}' from CMP...", id);
                    // Throws inside the try, so a missing asset is logged and then surfaces as the
                    // generic exception below.
                    var asset = await _apiClient.Service.Get(id) ?? throw new Exception("Invalid asset ID.");

                    // Filename is kept only when the name already ends with the extension: name
                    // photo.jpg with extension jpg keeps photo.jpg, while name photo gives null.
                    return new ImageProviderAsset
                    {
                        Id = asset.Id,
                        Name = asset.Name,
                        Description = asset.Description,
                        Copyright = asset.Copyright,
                        Width = asset.Width,
                        Height = asset.Height,
                        Filesize = asset.Filesize,
                        Keywords = asset.Tags,
                        Thumbnail = asset.Thumbnail,
                        Provider = Name,
                        Filename = asset.Name?.EndsWith("." + asset.FileExtension) == true ? asset.Name : null
                    };
                }
                catch (Exception exc)
                {
                    _logger.Service.LogError(exc, "Failed to retrieve metadata for asset with ID '{id}'.", id);
                    // Dropped from the cache, so the next request for the asset asks the CMP again.
                    _cache.Service.Remove(cacheKey);
                }
                finally
                {
                    _metadataSemaphore.Release();
                }

                // Reached only after the catch has logged, so callers see this message and not the
                // original exception.
                throw new Exception("Failed to retrieve asset metadata.");
            },
            (_) => new CacheEvictionPolicy(TimeSpan.FromSeconds(30), CacheTimeoutType.Sliding),
            ReadStrategy.Wait
        );
    }

    public async Task<string> GetUrlAsync(string id)
    {
        _logger.Service.LogDebug("Retrieving URL for asset with ID '{id}' from CMP...", id);

        // A cached string is returned as is. Otherwise the URL comes from the asset metadata, and
        // a missing asset or URL throws.
        string? url = CacheManager.Get($"{Name}_{nameof(GetUrlAsync)}_{id}") as string;
        if (url == null)
        {
            var asset = await _apiClient.Service.Get(id) ?? throw new Exception("Invalid asset ID.");
            url = asset.Url ?? throw new Exception("Missing image URL.");
        }

        return url;
    }

    public async Task<IList<IImageProviderAsset>> SearchAsync(string? criteria, IEnumerable<IImageProviderOption>? options = null, int? searchResultPage = null)
    {
        // Only the last option in the sequence is used. A null or empty sequence, or a last option
        // of another type, throws.
        var option = options?.LastOrDefault() as CmpImageProviderOption ?? throw new AdaptiveImagesException("No applicable image provider option.");

        if (!string.IsNullOrWhiteSpace(criteria))
            _logger.Service.LogDebug("Searching for CMP assets matching '{criteria}'...", criteria);
        else
            _logger.Service.LogDebug("Listing CMP assets in '{optionName}'...", option.DisplayName);

        // The page number starts at 1 when none is given, and the option's page size falls back to
        // 20. FolderId may be null, as on the default search option.
        var resultAssetDtos = await _graphClient.Service.Search(
            criteria,
            searchResultPage ?? 1,
            option.SearchResultPageSize ?? DEFAULT_RESULT_PAGE_SIZE,
            option.FolderId,
            option.IncludeSubfolders
        );

        return resultAssetDtos.Select(asset => new ImageProviderAsset
        {
            Id = asset.Id,
            Name = asset.Name,
            Provider = Name,
            Thumbnail = asset.Thumbnail,
            Filename = asset.Name,
            Description = asset.Description,
            Width = asset.Width,
            Height = asset.Height,
            Keywords = asset.Tags,
        }).Cast<IImageProviderAsset>().ToList();
    }

    /// <summary>
    /// Both write operations always throw NotSupportedException.
    /// </summary>
    public async Task<IImageProviderAsset> UpdateAsync(IImageProviderAsset metadata, IEnumerable<IImageProviderOption>? options = null)
    {
        throw new NotSupportedException("This image provider does not support updating assets.");
    }

    public async Task<IImageProviderAsset> UploadAsync(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption>? options = null)
    {
        throw new NotSupportedException("This image provider does not support uploading new assets.");
    }

    public IAlternateTextGenerator AlternateTextGenerator { get; set; }
}
