/*
 * Holds the CMP connection settings, validates them once at construction and keeps every property
 * read-only afterwards.
 */
namespace AdaptiveImages.CMP;

public class CmpSettings : ICmpSettings
{
    /// <summary>
    /// The graph endpoint, client ID and secret are required, and blank values throw. The API base
    /// address and token endpoint have defaults, and usage reporting is off unless it is set.
    /// </summary>
    public CmpSettings(string graphEndpoint, string clientId, string clientSecret, string apiBaseAddress = "https://api.cmp.optimizely.com/v3/", string apiAuthenticationEndpoint = "https://accounts.cmp.optimizely.com/o/oauth2/v1/token", bool reportUsage = false)
    {
        if (string.IsNullOrWhiteSpace(graphEndpoint) || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
        {
            throw new ArgumentNullException("Graph endpoint URL, API client ID, and API client secret must be specified.");
        }

        // Rejects any endpoint containing 'graphiql'; the message treats such a value as the
        // browser UI rather than the GraphQL endpoint.
        if (graphEndpoint.Contains("graphiql"))
        {
            throw new ArgumentException("Graph endpoint URL appears invalid, perhaps it's pointing to the GraphiQL user interface rather than the actual GraphQL endpoint?");
        }

        this.GraphEndpoint = graphEndpoint;
        this.ClientId = clientId;
        this.ClientSecret = clientSecret;
        this.ApiBaseAddress = apiBaseAddress;
        this.ApiAuthenticationEndpoint = apiAuthenticationEndpoint;
        this.ReportUsage = reportUsage;
    }

    public string GraphEndpoint { get; private set; }
    public string ClientId { get; private set; }
    public string ClientSecret { get; private set; }
    public string ApiBaseAddress { get; private set; }
    public string ApiAuthenticationEndpoint { get; private set; }
    public bool ReportUsage { get; private set; }
}
