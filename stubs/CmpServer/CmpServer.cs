/*
 * A small working replacement for the CMP service, on loopback: the OAuth client-credentials token
 * endpoint, the REST routes the add-on calls (folders, images, lineages), the image files that an
 * image's url points at, and the GraphQL endpoint (see GraphQuery). Folders and images come from
 * the data file named in the settings; tokens and lineages are kept in memory while it runs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Json;

public static class CmpServer
{
    public static WebApplication Create(string[] args)
    {
        var contentRoot = Path.Combine(AppContext.BaseDirectory, "CmpServerContent");
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = contentRoot });
        builder.Services.Configure<JsonOptions>(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var settings = builder.Configuration.GetSection("Cmp");
        var data = CmpData.Load(Path.Combine(contentRoot, settings["DataFile"]!));
        builder.Services.AddSingleton(data);
        var tokens = new Dictionary<string, DateTime>();
        var app = builder.Build();

        // Client credentials are read only from the form body. A client that sends them in an HTTP
        // Basic Authorization header, which RFC 6749 has token endpoints support, gets
        // invalid_client here.
        app.MapPost("/o/oauth2/v1/token", (HttpRequest request) =>
        {
            var form = request.Form;
            if (form["grant_type"] != "client_credentials")
                return Results.BadRequest(new { error = "unsupported_grant_type" });
            if (form["client_id"] != settings["ClientId"] || form["client_secret"] != settings["ClientSecret"])
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);

            var lifetime = settings.GetValue<int>("TokenLifetimeSeconds");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (tokens) tokens[token] = DateTime.UtcNow.AddSeconds(lifetime);
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = lifetime });
        });

        var api = app.MapGroup("/v3").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
            lock (tokens)
            {
                if (!tokens.TryGetValue(token, out var expiry) || expiry < DateTime.UtcNow)
                    return Results.Unauthorized();
            }
            return await next(context);
        });

        api.MapGet("/folders", (string? parent_folder_id) =>
            Results.Json(new { data = data.Folders.Where(folder => folder.ParentFolderId == parent_folder_id), pagination = new { next = (string?)null } }));

        api.MapGet("/folders/{id}", (string id) =>
            data.Folders.FirstOrDefault(folder => folder.Id == id) is { } folder ? Results.Json(folder) : Results.NotFound());

        api.MapGet("/images/{id}", (string id, HttpRequest request) =>
            data.Image(id) is { } image ? Results.Json(data.Detail(image, FileUrl(request, image))) : Results.NotFound());

        api.MapPost("/assets/{assetId}/lineages", (string assetId, Lineage lineage) =>
            data.Image(assetId) == null ? Results.NotFound() : Results.Json(data.AddLineage(assetId, lineage), statusCode: 201));

        api.MapDelete("/assets/{assetId}/lineages/{lineageId}", (string assetId, string lineageId) =>
            data.RemoveLineage(assetId, lineageId) ? Results.NoContent() : Results.NotFound());

        api.MapGet("/asset-lineages", (string[] asset_id, int? page, HttpRequest request) =>
        {
            var pageSize = settings.GetValue<int>("LineagesPageSize");
            var number = page ?? 1;
            var matching = data.Lineages(asset_id);
            var next = matching.Count > number * pageSize
                ? $"{request.Scheme}://{request.Host}{request.Path}?{string.Join('&', asset_id.Select(id => $"asset_id={Uri.EscapeDataString(id)}"))}&page={number + 1}"
                : null;
            return Results.Json(new { data = matching.Skip((number - 1) * pageSize).Take(pageSize), pagination = new { next } });
        });

        app.MapGet("/files/{name}", (string name) =>
            data.Images.FirstOrDefault(image => image.File == name) is { } image
                ? Results.File(Path.Combine(data.FilesFolder, image.File), image.MimeType)
                : Results.NotFound());

        app.MapPost("/graphql", (GraphRequest graphRequest, HttpRequest request) =>
        {
            try
            {
                var items = data.Images.Select(image => data.GraphObject(image, FileUrl(request, image))).ToList();
                return Results.Json(new { data = GraphQuery.Run(graphRequest.Query, items) });
            }
            catch (Exception exception) when (exception is GraphQLParser.Exceptions.GraphQLSyntaxErrorException or GraphQuery.QueryException)
            {
                return Results.Json(new { errors = new[] { new { message = exception.Message } } }, statusCode: 400);
            }
        });

        return app;
    }

    private static string FileUrl(HttpRequest request, CmpImage image) => $"{request.Scheme}://{request.Host}/files/{image.File}";

    /// <summary>
    /// Only the query text is bound. Unlike a GraphQL server, this endpoint ignores any variables
    /// and operationName in the request body.
    /// </summary>
    public record GraphRequest(string Query);
}

public record CmpFolder(string Id, string Name, string? ParentFolderId);

public record CmpImage(string Id, string Title, string File, string MimeType, int Width, int Height, string? AltText, string? AttributionText, string[]? Tags, string FolderId);

public record Lineage(string? Id, string? AssetId, string? Name, string? Uri);

/// <summary>The folders and images of the data file, and the lineages recorded since the start.</summary>
public class CmpData
{
    private readonly List<Lineage> _lineages = new();
    private int _lastLineageId;

    public List<CmpFolder> Folders { get; init; } = new();
    public List<CmpImage> Images { get; init; } = new();
    [JsonIgnore]
    public string FilesFolder { get; private set; } = "";

    public static CmpData Load(string dataFile)
    {
        var data = JsonSerializer.Deserialize<CmpData>(File.ReadAllText(dataFile), new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        data.FilesFolder = Path.GetDirectoryName(dataFile)!;
        return data;
    }

    public CmpImage? Image(string id) => Images.FirstOrDefault(image => image.Id == id);

    public object Detail(CmpImage image, string url) => new
    {
        image.Id,
        image.Title,
        image.MimeType,
        FileSize = new FileInfo(Path.Combine(FilesFolder, image.File)).Length,
        ImageResolution = new { image.Width, image.Height },
        Url = url,
        ThumbnailUrl = url,
        FileExtension = Path.GetExtension(image.File).TrimStart('.'),
        image.AltText,
        image.AttributionText,
        Tags = image.Tags?.Select(tag => new { Name = tag }),
        image.FolderId
    };

    /// <summary>The image as the graph sees it: its own folder and every folder above it.</summary>
    public Dictionary<string, object?> GraphObject(CmpImage image, string url)
    {
        var folderGuids = new List<object?>();
        for (var folder = Folders.FirstOrDefault(f => f.Id == image.FolderId); folder != null; folder = Folders.FirstOrDefault(f => f.Id == folder.ParentFolderId))
            folderGuids.Add(folder.Id);

        return new()
        {
            ["Id"] = image.Id,
            ["Title"] = image.Title,
            ["Width"] = image.Width.ToString(),
            ["Height"] = image.Height.ToString(),
            ["MimeType"] = image.MimeType,
            ["AltText"] = image.AltText,
            ["Url"] = url,
            ["Tags"] = image.Tags?.Select(tag => (object?)new Dictionary<string, object?> { ["Name"] = tag }).ToList(),
            ["ParentFolderGuid"] = image.FolderId,
            ["FolderGuids"] = folderGuids
        };
    }

    public Lineage AddLineage(string assetId, Lineage lineage)
    {
        lock (_lineages)
        {
            var added = lineage with { Id = $"l{++_lastLineageId}", AssetId = assetId };
            _lineages.Add(added);
            return added;
        }
    }

    public bool RemoveLineage(string assetId, string lineageId)
    {
        lock (_lineages) return _lineages.RemoveAll(lineage => lineage.AssetId == assetId && lineage.Id == lineageId) > 0;
    }

    public List<Lineage> Lineages(string[] assetIds)
    {
        lock (_lineages) return _lineages.Where(lineage => assetIds.Contains(lineage.AssetId)).ToList();
    }
}
