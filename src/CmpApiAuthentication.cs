/*
 * Obtains a bearer token for the asset library with the OAuth 2.0 client-credentials grant and
 * caches it. GetBearerToken keeps using the cached token until ten seconds before its recorded
 * expiry. After that it calls GetTokens, which posts the client ID and secret as a form and
 * returns the token with its UTC expiry. A non-success response, a token type other than Bearer, a
 * blank token or an unparseable lifetime each throws.
 */
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

namespace AdaptiveImages.CMP
{
    internal class CmpApiAuthentication
    {
        private HttpClient _httpClient;
        private string _clientId;
        private string _clientSecret;
        private string _endpointUrl;
        private string _accessToken;
        /// <summary>
        /// MinValue never reaches AddSeconds(-10), which would throw, because the null-token check
        /// short-circuits first.
        /// </summary>
        private DateTime _tokenExpiration = DateTime.MinValue;

        public CmpApiAuthentication(HttpClient httpClient, string clientId, string clientSecret, string endpointUrl)
        {
            _httpClient = httpClient;
            _clientId = clientId;
            _clientSecret = clientSecret;
            _endpointUrl = endpointUrl;
        }

        /// <summary>
        /// Calls are not serialised. Concurrent callers that find the token expired may each
        /// request a new one, and whichever assignment runs last is kept.
        /// </summary>
        public async Task<string> GetBearerToken()
        {
            // If there isn't an access token, or it has expired, get a new one
            if (_accessToken == null || DateTime.UtcNow >= _tokenExpiration.AddSeconds(-10))
            {
                // With expires_in 3600, the token is replaced on the first call made 3590 or more
                // seconds after it was received.
                var (accessToken, tokenExpiration) = await GetTokens();
                _accessToken = accessToken;
                _tokenExpiration = tokenExpiration;
            }

            return _accessToken;
        }

        /// <summary>
        /// Obtains an access token via client credentials flow. 
        /// </summary>
        private async Task<(string AccessToken, DateTime Expiration)> GetTokens()
        {
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("client_id", _clientId),
                new KeyValuePair<string, string>("client_secret", _clientSecret),
                new KeyValuePair<string, string>("grant_type", "client_credentials"),
            });

            var response = await _httpClient.PostAsync(_endpointUrl, content);

            if (response.IsSuccessStatusCode)
            {
                var tokenResponse = await response.Content.ReadAsStringAsync();
                var tokenResponseJson = JObject.Parse(tokenResponse);

                // The comparison is exact and case-sensitive, because the token is later sent in a
                // Bearer authorization header.
                if (tokenResponseJson["token_type"]?.ToString() != "Bearer")
                {
                    throw new Exception("Unexpected token type.");
                }

                string accessToken = tokenResponseJson["access_token"]?.ToString();
                if(string.IsNullOrWhiteSpace(accessToken)) {
                    throw new Exception("Failed to retrieve access token.");
                }
                // expires_in is parsed from its text form, so 3600 and "3600" both work but 3600.5
                // fails.
                if(!int.TryParse(tokenResponseJson["expires_in"]?.ToString(), out var expiration))
                {
                    throw new Exception("Failed to parse token expiration.");
                }

                // The lifetime is counted from when the response is handled here, not from when
                // the server issued the token.
                DateTime tokenExpiration = DateTime.UtcNow.AddSeconds(expiration);
                return (accessToken, tokenExpiration);
            }
            else
            {
                // Only the reason phrase is reported, because the response body is not read on
                // failure.
                throw new Exception("Failed to retrieve initial tokens: " + response.ReasonPhrase);
            }
        }
    }
}
