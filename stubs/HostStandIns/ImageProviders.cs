/*
 * Stand-in for the image-provider framework that the add-on plugs into (AdaptiveImages.Core,
 * .Providers, .Providers.AlternateText, .Models); not the real framework. Providers register with
 * ImageProviderFactory and are resolved by name; content keeps its images as SingleImage and
 * AdaptiveImage property values.
 */
using System.Collections.Concurrent;
using AdaptiveImages.Models;
using AdaptiveImages.Providers.AlternateText;
using EPiServer.Core;

namespace AdaptiveImages.Core
{
    public class AdaptiveImagesException(string message) : Exception(message);

    public static class ContentExtensions
    {
        public static IEnumerable<(string Name, AdaptiveImage Block)> GetAdaptiveImageProperties(this IContent content) =>
            GetProperties<AdaptiveImage>(content);

        public static IEnumerable<(string Name, SingleImage Block)> GetSingleImageProperties(this IContent content) =>
            GetProperties<SingleImage>(content);

        private static IEnumerable<(string Name, T Block)> GetProperties<T>(IContent content) =>
            content.Property.Where(property => property.Value is T).Select(property => (property.Key, (T)property.Value!));
    }
}

namespace AdaptiveImages.Models
{
    /// <summary>One image picked from a provider.</summary>
    public class SingleImage
    {
        public string? Provider { get; set; }
        public string? Id { get; set; }
    }

    /// <summary>An image block with one image per screen size.</summary>
    public class AdaptiveImage
    {
        public SingleImage Small { get; set; } = new();
        public SingleImage Medium { get; set; } = new();
        public SingleImage Large { get; set; } = new();
    }
}

namespace AdaptiveImages.Providers.AlternateText
{
    public interface IAlternateTextGenerator
    {
    }
}

namespace AdaptiveImages.Providers
{
    [Flags]
    public enum ImageProviderOptionCapability
    {
        Browse = 1,
        Search = 2
    }

    [Flags]
    public enum ImageProviderMetaDataProperty
    {
        Description = 1,
        Copyright = 2,
        Keywords = 4
    }

    public interface IImageProviderOption
    {
        string Id { get; }
        string DisplayName { get; }
        ImageProviderOptionCapability Capabilities { get; }
        int? SearchResultPageSize { get; }
        IList<IImageProviderOption>? Children { get; }
    }

    public class ImageProviderOption : IImageProviderOption
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public ImageProviderOptionCapability Capabilities { get; set; }
        public int? SearchResultPageSize { get; set; }
        public IList<IImageProviderOption>? Children { get; set; }
    }

    public interface IImageProviderAsset
    {
        string? Id { get; }
        string? Name { get; }
        string? Description { get; }
        string? Copyright { get; }
        int Width { get; }
        int Height { get; }
        long Filesize { get; }
        IEnumerable<string>? Keywords { get; }
        string? Thumbnail { get; }
        string? Provider { get; }
        string? Filename { get; }
    }

    public class ImageProviderAsset : IImageProviderAsset
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Copyright { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Filesize { get; set; }
        public IEnumerable<string>? Keywords { get; set; }
        public string? Thumbnail { get; set; }
        public string? Provider { get; set; }
        public string? Filename { get; set; }
    }

    public interface IImageProviderAssetData
    {
        string? MimeType { get; }
        byte[] Bytes { get; }
    }

    public class ImageProviderAssetData : IImageProviderAssetData
    {
        public string? MimeType { get; set; }
        public byte[] Bytes { get; set; } = [];
    }

    /// <summary>What the image picker calls on a provider.</summary>
    public interface IImageProvider
    {
        string Name { get; }
        string DisplayName { get; }
        ImageProviderMetaDataProperty MetadataProperties { get; }
        IList<IImageProviderOption> Options { get; }
        IAlternateTextGenerator AlternateTextGenerator { get; set; }
        Task<IList<IImageProviderAsset>> SearchAsync(string? criteria, IEnumerable<IImageProviderOption>? options = null, int? searchResultPage = null);
        Task<IImageProviderAsset?> GetAsync(string id);
        Task<string> GetUrlAsync(string id);
        Task<IImageProviderAssetData?> DownloadAsync(string id);
        Task<IImageProviderAsset> UpdateAsync(IImageProviderAsset metadata, IEnumerable<IImageProviderOption>? options = null);
        Task<IImageProviderAsset> UploadAsync(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption>? options = null);
    }

    /// <summary>The registered providers, one per name; a later registration replaces an earlier one.</summary>
    public class ImageProviderFactory
    {
        private readonly ConcurrentDictionary<string, IImageProvider> _providers = new();

        public static ImageProviderFactory Instance { get; } = new();

        public void Register(IImageProvider provider) => _providers[provider.Name] = provider;

        public IImageProvider? Resolve(string name) => _providers.GetValueOrDefault(name);
    }
}
