/*
 * JSON shapes for CMP usage records, here called lineages, and for a paged list of them.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.CMP.Usage;

internal class LineageDto
{
    /// <summary>
    /// Null fields are left out when writing, so a record sent with only some values set carries
    /// just those keys.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Id { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("asset_id")]
    public string? AssetId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("uri")]
    public Uri? Uri { get; set; }
}

internal class LineagesDto
{
    [JsonPropertyName("data")]
    public List<LineageDto>? Data { get; set; }

    /// <summary>
    /// Next holds the value for the following page as a string.
    /// </summary>
    [JsonPropertyName("pagination")]
    public PaginationDto? Pagination { get; set; }
}

internal class PaginationDto
{
    [JsonPropertyName("next")]
    public string? Next { get; set; }
}
