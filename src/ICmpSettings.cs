/*
 * Settings for the CMP integration: GraphQL and API endpoints, client credentials, and a flag for
 * reporting usage.
 */
namespace AdaptiveImages.CMP
{
    public interface ICmpSettings
    {
        string GraphEndpoint { get; }
        string ClientId { get; }
        string ClientSecret { get; }
        string ApiBaseAddress { get; }
        string ApiAuthenticationEndpoint { get; }
        bool ReportUsage { get; }
    }
}
