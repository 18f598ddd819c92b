using System.Net;
using Xunit;

namespace AdaptiveImages.CMP.Tests;

public class RulesTests
{
    /// <summary>
    /// A whitespace endpoint, an empty id and a null secret all count as missing and throw
    /// ArgumentNullException.
    /// </summary>
    [Theory]
    [InlineData(" ", "id", "secret")]
    [InlineData("http://graph", "", "secret")]
    [InlineData("http://graph", "id", null)]
    public void CmpSettingsRefusesABlankRequiredValue(string graphEndpoint, string clientId, string? clientSecret)
    {
        Assert.Throws<ArgumentNullException>(() => new CmpSettings(graphEndpoint, clientId, clientSecret!));
    }

    [Fact]
    public void CmpSettingsRefusesAGraphiQLAddress()
    {
        // An endpoint ending in /graphiql is refused as an argument error, not as a missing value.
        Assert.Throws<ArgumentException>(() => new CmpSettings("https://cg.example/graphiql", "id", "secret"));
    }

    [Fact]
    public void MimeTypesIgnoresCaseAndGivesNothingForAnUnknownType()
    {
        Assert.Equal(".png", MimeTypes.GetFileExtension("IMAGE/PNG"));
        // An unknown type gives an empty string, while blank input throws.
        Assert.Equal("", MimeTypes.GetFileExtension("image/avif"));
        Assert.Throws<ArgumentException>(() => MimeTypes.GetFileExtension(" "));
    }

    /// <summary>
    /// Lowercase "bearer" is refused, so the type check is case-sensitive; a blank token, a
    /// fractional expires_in and a non-success status each give their own message, the last
    /// including the status name.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"token_type":"bearer","access_token":"t","expires_in":3600}""", "Unexpected token type.")]
    [InlineData(HttpStatusCode.OK, """{"token_type":"Bearer","access_token":" ","expires_in":3600}""", "Failed to retrieve access token.")]
    [InlineData(HttpStatusCode.OK, """{"token_type":"Bearer","access_token":"t","expires_in":3600.5}""", "Failed to parse token expiration.")]
    [InlineData(HttpStatusCode.Unauthorized, "{}", "Failed to retrieve initial tokens: Unauthorized")]
    public async Task AuthenticationRefusesABadTokenAnswer(HttpStatusCode status, string answer, string expectedMessage)
    {
        var authentication = new CmpApiAuthentication(new HttpClient(new TokenHandler(status, answer)), "id", "secret", "http://cmp.test/token");

        var error = await Assert.ThrowsAsync<Exception>(authentication.GetBearerToken);

        Assert.Equal(expectedMessage, error.Message);
    }

    [Fact]
    public async Task AuthenticationKeepsATokenUntilNearItsExpiry()
    {
        // expires_in sent as the string "3600" is accepted, and the second call reuses the token
        // without a new request.
        var handler = new TokenHandler(HttpStatusCode.OK, """{"token_type":"Bearer","access_token":"t","expires_in":"3600"}""");
        var authentication = new CmpApiAuthentication(new HttpClient(handler), "id", "secret", "http://cmp.test/token");
        Assert.Equal("t", await authentication.GetBearerToken());
        Assert.Equal("t", await authentication.GetBearerToken());
        Assert.Equal(1, handler.Requests);

        // A 10-second lifetime already counts as near expiry, so each of the two calls requests a
        // new token.
        var shortLived = new TokenHandler(HttpStatusCode.OK, """{"token_type":"Bearer","access_token":"t","expires_in":10}""");
        authentication = new CmpApiAuthentication(new HttpClient(shortLived), "id", "secret", "http://cmp.test/token");
        await authentication.GetBearerToken();
        await authentication.GetBearerToken();
        Assert.Equal(2, shortLived.Requests);
    }

    /// <summary>Answers every token request with the same status and body.</summary>
    private class TokenHandler(HttpStatusCode status, string answer) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(answer) });
        }
    }
}
