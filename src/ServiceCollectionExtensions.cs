/*
 * Registers the CMP integration: HTTP clients for authentication, REST and graph calls, the
 * settings singleton, the usage hosted service and the image provider.
 */
namespace AdaptiveImages.CMP;

using AdaptiveImages.CMP.Graph;
using AdaptiveImages.CMP.Usage;
using AdaptiveImages.Core;
using AdaptiveImages.Providers;
using EPiServer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddOptimizelyCmp(this IServiceCollection services, ICmpSettings settings)
    {
        // This named client is used only to build the authentication service, which is scoped, so
        // each scope gets its own instance.
        services.AddHttpClient("CmpApiAuthentication", client =>
        {
            client.BaseAddress = new Uri(settings.ApiBaseAddress);
        });

        services.AddScoped(serviceProvider =>
        new CmpApiAuthentication(
            serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient("CmpApiAuthentication"),
            settings.ClientId,
            settings.ClientSecret,
            settings.ApiAuthenticationEndpoint));

        services.AddSingleton<ICmpSettings>(settings);

        services.AddHttpClient<CmpClient>(client =>
        {
            client.BaseAddress = new Uri(settings.ApiBaseAddress);
        });

        services.AddHttpClient<GraphClient>(client =>
        {
            client.BaseAddress = new Uri(settings.GraphEndpoint);
        });

        services.AddHostedService<CmpImageProviderHostedService>();
        // Registers one provider instance globally at configuration time, outside the container;
        // it resolves its services through its static Injected fields.
        ImageProviderFactory.Instance.Register(new CmpImageProvider());

        return services;
    }
}
