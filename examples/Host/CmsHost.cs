/*
 * A minimal CMS host for the add-on, over the stand-ins of stubs/: it builds the container as a
 * CMS does, registers the CMP integration with settings read from appsettings.json (or --Cmp:...
 * arguments), sets the service locator and site URL, and then runs the image picker's and the
 * editors' actions as commands.
 */
using AdaptiveImages.CMP;
using AdaptiveImages.Models;
using AdaptiveImages.Providers;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Build has to run before RunCommands, because it sets ServiceLocator.Current and the site URL.
/// Program.cs also starts the host before handing it to RunCommands.
/// </summary>
public static class CmsHost
{
    /// <summary>
    /// This usage text is printed for any unknown first word, so it must be kept in step with the
    /// cases in RunCommands. Square brackets mark optional words.
    /// </summary>
    public const string Commands = "options | search <optionId> <page> [text] | get <id> | url <id> | download <id> <file> | publish <contentId> <name> [assetIds...] | delete <contentId>";

    public static IHost Build(string[] args)
    {
        // Using AppContext.BaseDirectory as the content root means appsettings.json is read from
        // the build output folder, whatever the working directory is. Passing args lets
        // --Cmp:ClientId=... and similar arguments override the file.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // A production CMS does not validate scopes: the hosted service and the provider take
        // their clients from the root container.
        builder.ConfigureContainer(new DefaultServiceProviderFactory(new ServiceProviderOptions { ValidateScopes = false }));
        // A threshold of Trace sends every log level to standard error, which leaves standard
        // output for command results only.
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);

        var cmp = builder.Configuration.GetSection("Cmp");
        builder.Services.AddCmsStandIn();
        // The ! operators only silence nullability warnings, so a missing string key reaches
        // CmpSettings as null. ReportUsage reads as false when its key is absent.
        builder.Services.AddOptimizelyCmp(new CmpSettings(cmp["GraphEndpoint"]!, cmp["ClientId"]!, cmp["ClientSecret"]!,
            cmp["ApiBaseAddress"]!, cmp["ApiAuthenticationEndpoint"]!, cmp.GetValue<bool>("ReportUsage")));

        var host = builder.Build();
        // This is set only after Build, because the container does not exist until then. Anything
        // that goes through Injected<T>, CacheManager or UrlResolver.Current earlier would find no
        // provider.
        ServiceLocator.Current = host.Services;
        // If the SiteUrl key is missing, new Uri(null) throws ArgumentNullException and the host
        // is never returned.
        SiteDefinition.Current.SiteUrl = new Uri(builder.Configuration["SiteUrl"]!);
        return host;
    }

    public static async Task RunCommands(IHost host, TextReader input, TextWriter output)
    {
        // Resolve gives null when no provider named cmp is registered. The ! does not stop that,
        // so the first command then fails inside the try and is printed as an error.
        var provider = ImageProviderFactory.Instance.Resolve("cmp")!;
        var store = host.Services.GetRequiredService<ContentStore>();

        // The loop ends when ReadLineAsync returns null at the end of input.
        while (await input.ReadLineAsync() is { } line)
        {
            // RemoveEmptyEntries lets repeated spaces act as one separator and turns a blank line
            // into zero words. Search text is later rejoined with single spaces, so "red  car" is
            // sent as "red car".
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;

            // Every failure is reported and the loop goes on to the next line. This covers missing
            // words (IndexOutOfRangeException), numbers that do not parse (FormatException) and
            // provider errors.
            try
            {
                switch (words[0])
                {
                    case "options":
                        var options = provider.Options;
                        WriteOptions(output, options, "");
                        if (options.Count == 0)
                            output.WriteLine("no options");
                        break;
                    case "search":
                        // Example: "search f1 2 red car" looks up option f1 anywhere in the tree,
                        // asks for page 2 and searches for "red car". Without text, the criteria
                        // are an empty string. Only the one matched option is passed.
                        var option = FindOption(provider.Options, words[1]) ?? throw new ArgumentException($"No option '{words[1]}'.");
                        foreach (var found in await provider.SearchAsync(string.Join(' ', words.Skip(3)), [option], int.Parse(words[2])))
                            output.WriteLine($"{found.Id}  {found.Name}  {found.Width}x{found.Height}  [{string.Join(", ", found.Keywords ?? [])}]");
                        break;
                    case "get":
                        // An unknown id that gives null is not stopped by the !, so the next line
                        // throws and the error branch prints it.
                        var asset = (await provider.GetAsync(words[1]))!;
                        output.WriteLine($"{asset.Id}  {asset.Name}  {asset.Width}x{asset.Height}  {asset.Filesize} bytes  file {asset.Filename}");
                        output.WriteLine($"  description: {asset.Description}  copyright: {asset.Copyright}  keywords: {string.Join(", ", asset.Keywords ?? [])}");
                        output.WriteLine($"  thumbnail: {asset.Thumbnail}");
                        break;
                    case "url":
                        output.WriteLine(await provider.GetUrlAsync(words[1]));
                        break;
                    case "download":
                        var data = (await provider.DownloadAsync(words[1]))!;
                        await File.WriteAllBytesAsync(words[2], data.Bytes);
                        output.WriteLine($"{data.MimeType}  {data.Bytes.Length} bytes  written to {words[2]}");
                        break;
                    case "publish":
                        // Example: "publish 5 Home a1 a2" sets Image1 and Image2 to SingleImage
                        // values naming this provider and a1 and a2. ContentStore.Publish numbers
                        // versions from 1, so the first publish of 5 prints version 1 and raises
                        // PublishedContent.
                        var content = new BasicContent { ContentLink = new ContentReference(int.Parse(words[1])), Name = words[2] };
                        foreach (var (assetId, index) in words.Skip(3).Select((assetId, index) => (assetId, index)))
                            content.Property[$"Image{index + 1}"] = new SingleImage { Provider = provider.Name, Id = assetId };
                        output.WriteLine($"published {words[1]} version {store.Publish(content).WorkID}");
                        break;
                    case "delete":
                        // For an ID that was never published, Get inside Delete throws
                        // KeyNotFoundException, which is printed as an error. Otherwise
                        // DeletingContent is raised before the versions are removed.
                        store.Delete(new ContentReference(int.Parse(words[1])));
                        output.WriteLine($"deleted {words[1]}");
                        break;
                    default:
                        output.WriteLine($"Commands: {Commands}");
                        break;
                }
            }
            catch (Exception exception)
            {
                output.WriteLine($"error: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// The tree is written depth first, adding two spaces of indent per level. A null Children list
    /// counts as empty.
    /// </summary>
    private static void WriteOptions(TextWriter output, IEnumerable<IImageProviderOption> options, string indent)
    {
        foreach (var option in options)
        {
            output.WriteLine($"{indent}{option.Id}  {option.DisplayName}  [{option.Capabilities}]");
            WriteOptions(output, option.Children ?? [], indent + "  ");
        }
    }

    /// <summary>
    /// The search is depth first and lazy: each option is checked, then its children, before the
    /// next sibling. With [A{B}, C] and id B, it returns B without visiting C. It returns null when
    /// nothing matches.
    /// </summary>
    public static IImageProviderOption? FindOption(IEnumerable<IImageProviderOption> options, string id) =>
        options.Select(option => option.Id == id ? option : FindOption(option.Children ?? [], id)).FirstOrDefault(option => option != null);
}
