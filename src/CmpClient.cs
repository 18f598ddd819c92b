/*
 * Calls the asset library's REST API through an injected HttpClient, using relative paths such as
 * images/{id} that resolve against that client's base address. Each call first gets a token from
 * CmpApiAuthentication and sets it as the client's default Bearer header, then reads or writes
 * JSON. Image metadata becomes a CmpAsset, folder trees are built from recursive requests, and
 * usages are stored as lineages whose names start with a fixed prefix. ClearPreviousUsages
 * combines UsageUtils, GetUsages and DeleteUsage to remove the lineages for assets that the
 * content no longer references.
 */
using AdaptiveImages.CMP.Usage;
using EPiServer;
using EPiServer.Core;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;

namespace AdaptiveImages.CMP
{
    internal class CmpClient
    {
        private readonly HttpClient _httpClient;
        private readonly CmpApiAuthentication _apiAuthentication;
        private readonly IUrlResolver _urlResolver;
        private readonly ILogger<CmpClient> _logger;

        /// <summary>
        /// GetUsages keeps only lineages whose name starts with this text. ReportUsage builds names
        /// that begin with it, so lineages with other names are ignored.
        /// </summary>
        internal const string LINEAGE_NAME_PREFIX = "Adaptive Images";

        public CmpClient(HttpClient httpClient, CmpApiAuthentication apiAuthentication, IUrlResolver urlResolver, ILogger<CmpClient> logger)
        {
            _httpClient = httpClient;
            _apiAuthentication = apiAuthentication;
            _urlResolver = urlResolver;
            _logger = logger;
        }

        /// <summary>
        /// The header is set on the shared client's defaults, so it applies to every later request
        /// through this HttpClient, including requests made by other concurrent calls. It is
        /// written only when the token has changed, so concurrent calls do not rewrite it.
        /// </summary>
        private async Task SetBearerToken()
        {
            var accessToken = await _apiAuthentication.GetBearerToken();
            if (_httpClient.DefaultRequestHeaders.Authorization?.Parameter != accessToken)
                _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        }

        public async Task<CmpAsset?> Get(string id)
        {
            // Whitespace-only IDs are rejected as well, although the exception thrown is
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(id)) {
                throw new ArgumentNullException(nameof(id), "No asset ID specified.");
            }

            await SetBearerToken();

            // GetStringAsync throws HttpRequestException on a non-success status such as 404,
            // rather than returning null.
            var response = await _httpClient.GetStringAsync($"images/{id}");
            var imageMetadata = JsonSerializer.Deserialize<ImageMetadata>(response);

            // The result is null only when the body is the JSON literal null. Malformed JSON
            // throws JsonException instead.
            if (imageMetadata == null) {
                return null;
            }

            // Tags becomes a lazy projection of the tag names, or null when the response has none.
            // ImageResolution is read without a null check, so a response that lacks
            // image_resolution makes this mapping throw. The thumbnail URL gets ?width=150
            // appended, and a null ThumbnailUrl leaves just "?width=150".
            return new CmpAsset
            {
                Id = imageMetadata.Id,
                Name = imageMetadata.Title,
                Description = imageMetadata.AltText,
                Tags = imageMetadata.Tags?.Select(x => x.Name),
                Copyright = imageMetadata.AttributionText,
                Width = imageMetadata.ImageResolution.Width,
                Height = imageMetadata.ImageResolution.Height,
                Filesize = (int)imageMetadata.FileSize,
                Url = imageMetadata.Url,
                Thumbnail = imageMetadata.ThumbnailUrl + "?width=150",
                FileExtension = imageMetadata.FileExtension,
                MimeType = imageMetadata.MimeType
            };
        }

        /// <summary>
        /// The URL may be absolute or relative to the base address. The whole file is buffered in
        /// memory, and a non-success status throws HttpRequestException.
        /// </summary>
        public async Task<byte[]> Download(string url)
        {
            await SetBearerToken();
            return await _httpClient.GetByteArrayAsync(url);
        }

        /// <summary>
        /// Gets a list of folders.
        /// </summary>
        public async Task<CmpFolder[]> GetFolders() {
            // Get the root folders
            await SetBearerToken();

            // The root list's next links are followed until none is returned.
            var rootFoldersResponse = await _httpClient.GetStringAsync("folders/");

            var rootFolders = JsonSerializer.Deserialize<FoldersDto>(rootFoldersResponse);
            if (rootFolders == null) {
                return [];
            }

            for (var nextUrl = rootFolders.Pagination?.Next?.ToString(); !string.IsNullOrEmpty(nextUrl);) {
                var nextFolders = JsonSerializer.Deserialize<FoldersDto>(await _httpClient.GetStringAsync(nextUrl));
                rootFolders.Folders.AddRange(nextFolders?.Folders ?? []);
                nextUrl = nextFolders?.Pagination?.Next?.ToString();
            }

            // Start GetFolderById for each root folder
            var folderTasks = new List<Task<CmpFolder?>>();
            // Each root subtree is fetched as a separate concurrent task, and all of them share
            // this HttpClient and its default header.
            foreach (var rootFolder in rootFolders.Folders)
            {
                folderTasks.Add(GetFolderById(rootFolder.Id));
            }

            // WhenAll keeps the input order, so the roots stay in the order of the listing. If any
            // subtree request fails, its exception is rethrown here and no folders are returned.
            var folders = await Task.WhenAll(folderTasks);

            // Drops roots whose detail body was JSON null. The Select only narrows the nullable
            // type for the compiler.
            return folders
                .Where(x => x != null)
                .Select(x => x!)
                .ToArray();
        }

        /// <summary>
        /// Reports to CMP the asset(s) used in the specified page or block.
        /// </summary>
        /// <param name="assetId">The asset to report</param>
        /// <param name="content">The page or block being reported</param>
        public async Task ReportUsage(string assetId, IContent content)
        {
            // Any exception, including a failed token request, is logged and swallowed so the
            // caller carries on. The post's response status is not checked, so a rejected lineage
            // produces nothing to log.
            try {
                await SetBearerToken();

                // For a page named Home the name is "Adaptive Images for Optimizely [Home]". It
                // starts with LINEAGE_NAME_PREFIX, so GetUsages will return it.
                var lineageDto = new LineageDto()
                {
                    Name = $"Adaptive Images for Optimizely [{content.Name}]",
                    Uri = UsageUtils.GetContentUri(content)
                };

                await _httpClient.PostAsJsonAsync($"assets/{assetId}/lineages", lineageDto);
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Failed to report asset usage to CMP.");
            }
        }

        /// <summary>
        /// Builds one query with a repeated asset_id parameter: IDs a1 and b2 give
        /// asset-lineages/?asset_id=a1&amp;asset_id=b2. It then follows each page's next link until
        /// none is returned, keeping lineages that pass the prefix check and, when uri is given,
        /// match that URI.
        /// </summary>
        public async Task<IList<LineageDto>> GetUsages(Uri? uri = null, params string[] assetIds) {
            // An empty ID list returns at once instead of sending a query that has no asset
            // filter.
            if(assetIds.Length < 1) {
                return new List<LineageDto>(0);
            }

            var nextUrl = $"asset-lineages/?{string.Join('&', assetIds.Select(id => $"asset_id={id}"))}";
            var lineages = new List<LineageDto>();

            while (nextUrl != null)
            {
                // The token is set on every page, so a long paging run picks up a refreshed token.
                await SetBearerToken();
                var response = await _httpClient.GetStringAsync(nextUrl);

                // A JSON null body makes both the next link and the data null, which ends the loop
                // without adding anything.
                var lineagesResponse = JsonSerializer.Deserialize<LineagesDto>(response);

                // Update the URL for the next page
                nextUrl = lineagesResponse?.Pagination?.Next;

                // Check if data is null
                if (lineagesResponse?.Data != null)
                {
                    // A lineage with a null name passes this check, because the test is == false.
                    // Only a name that exists and lacks the prefix is rejected.
                    lineages.AddRange(lineagesResponse.Data.Where(lineage => {
                        if (lineage.Name?.StartsWith(LINEAGE_NAME_PREFIX) == false)
                        {
                            return false;
                        }

                        if (uri != null) {
                            // URIs are compared as strings with case ignored, so two URIs that
                            // differ only in letter case count as the same content.
                            if (!string.Equals(lineage.Uri?.ToString(), uri.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                return false;
                            }
                        }

                        return true;
                    }));
                }
            }

            return lineages;
        }

        /// <summary>
        /// Nothing here catches errors. A failing lineage lookup throws to the caller before any
        /// deletion runs, and deletions then run one at a time.
        /// </summary>
        public async Task ClearPreviousUsages(IContent content)
        {
            var oldAssetIds = UsageUtils.GetAssetIdsNoLongerInUse(content);
            var usageUri = UsageUtils.GetContentUri(content);

            // Passing this content's URI limits the result to lineages recorded for this content,
            // so usages of the same assets on other pages are kept. When there are no old IDs, no
            // request is sent.
            var previousUsages = await GetUsages(usageUri, oldAssetIds.ToArray());
            foreach(var usage in previousUsages) {
                // Both IDs are needed to build the delete path, so entries missing either one are
                // skipped.
                if (!string.IsNullOrWhiteSpace(usage.AssetId) && !string.IsNullOrWhiteSpace(usage.Id))
                {
                    await DeleteUsage(usage.AssetId, usage.Id);
                }
            }
        }

        /// <summary>
        /// DeleteAsync does not throw on a non-success status and its response is not examined, so
        /// only transport or token failures reach the caller.
        /// </summary>
        public async Task DeleteUsage(string assetId, string lineageId) {
            await SetBearerToken();
            await _httpClient.DeleteAsync($"assets/{assetId}/lineages/{lineageId}");
        }

        /// <summary>
        /// Fetches one folder, then lists its children by parent_folder_id and recurses into them
        /// one at a time, so a tree of n folders takes 2n requests. Any request failure propagates
        /// up through every level.
        /// </summary>
        private async Task<CmpFolder?> GetFolderById(string folderId)
        {
            await SetBearerToken();
            var folderResponse = await _httpClient.GetStringAsync($"folders/{folderId}");

            var folderDto = JsonSerializer.Deserialize<FolderDto>(folderResponse);
            if (folderDto == null)
            {
                return null;
            }

            // Check if there are any child folders
            var childFoldersResponse = await _httpClient.GetStringAsync($"folders/?parent_folder_id={folderId}");
            var childFolders = JsonSerializer.Deserialize<FoldersDto>(childFoldersResponse);
            List<CmpFolder>? subfolders = null;

            // When there are no children, subfolders stays null, and CmpFolder turns that into an
            // empty Children array.
            if (childFolders?.Folders?.Count > 0)
            {
                subfolders = new List<CmpFolder>();
                foreach (var childFolder in childFolders.Folders)
                {
                    // A child whose detail body is JSON null is left out of the tree.
                    var subnode = await GetFolderById(childFolder.Id);
                    if(subnode != null) {
                        subfolders.Add(subnode);
                    }
                }
            }

            return new CmpFolder(folderDto.Id, folderDto.Name, subfolders);
        }

        #region DTOs

        /// <summary>
        /// Folders is marked default! rather than checked, so a body without data leaves it null,
        /// and the loops that read it then throw.
        /// </summary>
        internal class FoldersDto
        {
            [JsonPropertyName("data")]
            public List<FolderDto> Folders { get; set; } = default!;

            [JsonPropertyName("pagination")]
            public Pagination? Pagination { get; set; }
        }

        internal class FolderDto
        {
            [JsonPropertyName("id")]
            public string? Id { get; set; }

            [JsonPropertyName("name")]
            public string? Name { get; set; }

            [JsonPropertyName("parent_folder_id")]
            public string? ParentFolderId { get; set; }

            [JsonPropertyName("path")]
            public string? Path { get; set; }

            [JsonPropertyName("created_at")]
            public DateTime CreatedAt { get; set; }

            [JsonPropertyName("modified_at")]
            public DateTime ModifiedAt { get; set; }

            [JsonPropertyName("links")]
            public FolderLinks? Links { get; set; }
        }

        internal class FolderLinks
        {
            [JsonPropertyName("self")]
            public string? Self { get; set; }

            [JsonPropertyName("parent_folder")]
            public string? ParentFolder { get; set; }

            [JsonPropertyName("child_folders")]
            public string? ChildFolders { get; set; }

            [JsonPropertyName("assets")]
            public string? Assets { get; set; }
        }

        internal class Content
        {
            [JsonPropertyName("type")]
            public string? Type { get; set; }

            [JsonPropertyName("value")]
            public string? Value { get; set; }
        }

        internal class Links
        {
            [JsonPropertyName("self")]
            public string? Self { get; set; }
        }

        internal class DataItem
        {
            [JsonPropertyName("id")]
            public string? Id { get; set; }

            [JsonPropertyName("title")]
            public string? Title { get; set; }

            [JsonPropertyName("type")]
            public string? Type { get; set; }

            [JsonPropertyName("mime_type")]
            public string? MimeType { get; set; }

            [JsonPropertyName("created_at")]
            public DateTime CreatedAt { get; set; }

            [JsonPropertyName("modified_at")]
            public DateTime ModifiedAt { get; set; }

            [JsonPropertyName("content")]
            public Content? Content { get; set; }

            [JsonPropertyName("labels")]
            public List<string>? Labels { get; set; }

            [JsonPropertyName("folder_id")]
            public string? FolderId { get; set; }

            [JsonPropertyName("file_location")]
            public string? FileLocation { get; set; }

            [JsonPropertyName("is_archived")]
            public bool IsArchived { get; set; }

            [JsonPropertyName("owner_organization_id")]
            public string? OwnerOrganizationId { get; set; }

            [JsonPropertyName("thumbnail_url")]
            public string? ThumbnailUrl { get; set; }

            [JsonPropertyName("file_extension")]
            public string? FileExtension { get; set; }

            [JsonPropertyName("links")]
            public Links? Links { get; set; }
        }

        internal class Pagination
        {
            /// <summary>
            /// Typed as object, so System.Text.Json yields a JsonElement rather than a string for
            /// any non-null link.
            /// </summary>
            [JsonPropertyName("next")]
            public object? Next { get; set; }

            [JsonPropertyName("previous")]
            public object? Previous { get; set; }
        }

        internal class Root
        {
            [JsonPropertyName("data")]
            public List<DataItem>? Data { get; set; }

            [JsonPropertyName("pagination")]
            public Pagination? Pagination { get; set; }

            [JsonPropertyName("total_count")]
            public int TotalCount { get; set; }
        }

        internal class ImageResolution
        {
            [JsonPropertyName("height")]
            public int Height { get; set; }

            [JsonPropertyName("width")]
            public int Width { get; set; }
        }

        internal class FocalPoint
        {
            [JsonPropertyName("x")]
            public int X { get; set; }

            [JsonPropertyName("y")]
            public int Y { get; set; }
        }

        internal class Tag
        {
            [JsonPropertyName("guid")]
            public string? Guid { get; set; }

            [JsonPropertyName("name")]
            public string? Name { get; set; }
        }

        /// <summary>
        /// Image detail response; Get copies a subset of these fields into CmpAsset and narrows
        /// FileSize from long to int.
        /// </summary>
        internal class ImageMetadata
        {
            [JsonPropertyName("id")]
            public string? Id { get; set; }

            [JsonPropertyName("title")]
            public string? Title { get; set; }

            [JsonPropertyName("mime_type")]
            public string? MimeType { get; set; }

            [JsonPropertyName("created_at")]
            public DateTime CreatedAt { get; set; }

            [JsonPropertyName("modified_at")]
            public DateTime ModifiedAt { get; set; }

            [JsonPropertyName("file_size")]
            public long FileSize { get; set; }

            /// <summary>
            /// default! only silences the nullable warning, so a response without image_resolution
            /// leaves this property null; Tags below behaves the same way.
            /// </summary>
            [JsonPropertyName("image_resolution")]
            public ImageResolution ImageResolution { get; set; } = default!;

            [JsonPropertyName("url")]
            public string? Url { get; set; }

            [JsonPropertyName("labels")]
            public List<string>? Labels { get; set; }

            [JsonPropertyName("description")]
            public string? Description { get; set; }

            [JsonPropertyName("focal_point")]
            public FocalPoint? FocalPoint { get; set; }

            [JsonPropertyName("folder_id")]
            public string? FolderId { get; set; }

            [JsonPropertyName("file_location")]
            public string? FileLocation { get; set; }

            [JsonPropertyName("file_extension")]
            public string? FileExtension { get; set; }

            [JsonPropertyName("is_archived")]
            public bool IsArchived { get; set; }

            [JsonPropertyName("is_public")]
            public bool IsPublic { get; set; }

            [JsonPropertyName("owner_organization_id")]
            public string? OwnerOrganizationId { get; set; }

            [JsonPropertyName("expires_at")]
            public DateTime? ExpiresAt { get; set; }

            [JsonPropertyName("thumbnail_url")]
            public string? ThumbnailUrl { get; set; }

            [JsonPropertyName("version_number")]
            public int VersionNumber { get; set; }

            [JsonPropertyName("version_id")]
            public string? VersionId { get; set; }

            [JsonPropertyName("alt_text")]
            public string? AltText { get; set; }

            [JsonPropertyName("tags")]
            public List<Tag> Tags { get; set; } = default!;

            [JsonPropertyName("attribution_text")]
            public string? AttributionText { get; set; }

            [JsonPropertyName("owner_id")]
            public string? OwnerId { get; set; }
        }
        #endregion
    }
}
