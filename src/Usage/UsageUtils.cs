/*
 * Finds which asset ids a content item takes from the CMP image provider, and builds an absolute
 * editing link for that item. The one-item overload scans the item's adaptive and single image
 * properties. The all-versions overload repeats that scan over each stored version and merges the
 * results. The no-longer-in-use query subtracts the given item's ids from that merged set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using AdaptiveImages.Models;
using AdaptiveImages.Providers;
using AdaptiveImages.Core;

// ReSharper disable PossibleMultipleEnumeration

namespace AdaptiveImages.CMP.Usage
{
    internal static class UsageUtils
    {
        /// <summary>
        /// Resolved through the service locator when used, so these statics need the CMS container
        /// to be running.
        /// </summary>
        private static readonly Injected<IContentLoader> _contentLoader;
        private static readonly Injected<IContentVersionRepository> _contentVersionRepository;

        /// <summary>
        /// Each adaptive image adds its three sizes. Ids come only from images whose provider
        /// resolves to CmpImageProvider, with nulls dropped and duplicates removed. The query is
        /// lazy, so providers are resolved only when the caller enumerates it.
        /// </summary>
        private static IEnumerable<string> GetAssetIds(IContent content)
        {
            var singleImages = new List<SingleImage>();
            
            // adaptive images props
            foreach (var prop in content.GetAdaptiveImageProperties())
            {
                singleImages.Add(prop.Block.Small);
                singleImages.Add(prop.Block.Medium);
                singleImages.Add(prop.Block.Large);
            }

            // single image props
            foreach (var prop in content.GetSingleImageProperties())
            {
                singleImages.Add(prop.Block);
            }
            
            // filter down to get the cmp data
            var ids = singleImages.Where(singleImage => 
                    !string.IsNullOrWhiteSpace(singleImage.Provider) && ImageProviderFactory.Instance.Resolve(singleImage.Provider) is CmpImageProvider)
                .Select(singleImage => singleImage.Id).OfType<string>();
            
            return ids.Distinct();
        }

        public static IEnumerable<string> GetAssetIds(IContent content, bool allVersions)
        {
            if (!allVersions)
            {
                return GetAssetIds(content);
            }

            // get the content from all versions
            var versions = _contentVersionRepository.Service
                .List(content.ContentLink.ToReferenceWithoutVersion()).Select(x => x.ContentLink);

            // Versions are loaded one at a time as the loop below enumerates them.
            var allContent = versions.Select(x => _contentLoader.Service.Get<IContent>(x));
            
            // gather all image ids across all versions
            var assetIds = new HashSet<string>();
            // The HashSet merges ids shared between versions: A,B in one version and B,C in
            // another give A,B,C.
            foreach (var versionContent in allContent)
            {
                foreach (var assetId in GetAssetIds(versionContent))
                {
                    assetIds.Add(assetId);
                }
            }
            
            return assetIds;
        }

        public static IEnumerable<string> GetAssetIdsNoLongerInUse(IContent content)
        {
            var allIds = GetAssetIds(content, true);
            var currentIds = GetAssetIds(content);
            // Example: the versions used A and B, and the given content uses only B, so the result
            // is A.
            return allIds.Except(currentIds);
        }

        public static Uri GetContentUri(IContent content)
        {
            // Null for content that is not localizable, which then falls back to the
            // language-neutral edit link below.
            var language = (content as ILocalizable)?.Language.Name;
            var contentReference = content.ContentLink.ToReferenceWithoutVersion();
            var urlResolver = UrlResolver.Current;
            var url = urlResolver.GetUrl(contentReference, language,
                new VirtualPathArguments { ContextMode = ContextMode.Edit, ForceAbsolute = true });

            if (string.IsNullOrWhiteSpace(url))
            {
                var relativeUrl = !string.IsNullOrWhiteSpace(language)
                    ? PageEditing.GetEditUrlForLanguage(contentReference, language)
                    : PageEditing.GetEditUrl(contentReference);
                // Keeps only the scheme, host and port of the site URL; the edit path is then
                // resolved against it.
                var site = SiteDefinition.Current.SiteUrl?.GetLeftPart(UriPartial.Authority);
                if (string.IsNullOrWhiteSpace(site))
                {
                    throw new Exception("Unable to determine current base address.");
                }
                url = new Uri(new Uri(site), relativeUrl).ToString();
            }

            return new Uri(url);
        }
    }
}
