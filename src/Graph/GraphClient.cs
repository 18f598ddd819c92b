using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AdaptiveImages.CMP.Graph.Dto;

namespace AdaptiveImages.CMP.Graph
{
    internal class GraphClient
    {
        // https://help.optimizely.com/Content-Marketing-OSP/Image-Asset/MIME_types_accepted_by_CMP

        private static readonly string[] _supportedMimeTypes = {
            "image/jpeg",
            "image/png",
            "image/gif",
            "image/bmp",
            "image/webp",
            "image/tiff"
        };

        private readonly HttpClient _httpClient;
        private readonly ILogger<GraphClient> _logger;

        public GraphClient(
            HttpClient httpClient,
            CmpApiAuthentication apiAuthentication,
            ILogger<GraphClient> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        public async Task<IEnumerable<CmpAsset>> Search(string keywords, int page = 1, int pageSize = 10, string folderId = null, bool includeSubfolders = false)
        {
            // base mimeType filter
            var filters = new List<string>
            {
                $"MimeType: {{ in: [{string.Join(",", _supportedMimeTypes.Select(mimeType => $"\"{mimeType}\""))}] }}"
            };

            // filter by folder id if provided
            if (!string.IsNullOrWhiteSpace(folderId))
            {
                if (includeSubfolders)
                {
                    filters.Add($"FolderGuids: {{ eq: \"{EscapeGraphQlString(folderId)}\" }}");
                }
                else
                {
                    filters.Add($"ParentFolderGuid: {{ eq: \"{EscapeGraphQlString(folderId)}\" }}");
                }
            }

            // filter by search term if provided
            if (!string.IsNullOrWhiteSpace(keywords))
            {
                var escapedKeywords = EscapeGraphQlString(keywords);

                filters.Add($@"_or: [
                    {{ Title: {{ like: ""%{escapedKeywords}%"" }} }},
                    {{ AltText: {{ like: ""%{escapedKeywords}%"" }} }},
                    {{ Tags: {{ Name: {{ like: ""%{escapedKeywords}%"" }} }} }}
                    ]");
            }

            string filter = filters.Count > 1 ? $"_and: [{string.Join(",", filters.Select(x => $"{{{x}}}"))}]" : filters.First();

            var whereFilter = $@"
            where: {{ 
                {filter}
            }}";

            var requestPayload = new
            {
                query = $@"
            query Images {{
              PublicImageAsset(
                limit: {pageSize}, 
                skip: {(page - 1) * pageSize}, 
                {whereFilter}
              ) {{
                items {{
                  Id
                  Title
                  Width
                  Height
                  MimeType
                  AltText
                  Url
                  Tags {{
                    Name
                  }}
                }}
              }}
            }}"
            };

            var jsonRequest = JsonSerializer.Serialize(requestPayload);
            var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

            var result = await _httpClient.PostAsync(string.Empty, content);
            result.EnsureSuccessStatusCode();
            var response = await result.Content.ReadAsStringAsync();
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            GraphQlResponse data = JsonSerializer.Deserialize<GraphQlResponse>(response, options);

            if (data?.Data?.PublicImageAsset?.Items == null)
            {
                return Array.Empty<CmpAsset>();
            }

            return data.Data.PublicImageAsset.Items.Select(asset => new CmpAsset
            {
                Id = asset.Id,
                Name = asset.Title,
                Description = asset.AltText,
                Tags = asset.Tags?.Select(tag => tag.Name),
                Width = int.TryParse(asset.Width, out var width) ? width : 0,
                Height = int.TryParse(asset.Height, out var height) ? height : 0,
                FileExtension = MimeTypes.GetFileExtension(asset.MimeType),
                Filesize = 0,
                MimeType = asset.MimeType,
                Url = asset.Url,
                Thumbnail = asset.Url + "?width=150" // seems to be the same size handling for all thumbnails in the MC UI
            });
        }

        private static string EscapeGraphQlString(string value)
        {
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        }
    }
}
