/*
 * Runs HtsApiClient against an HttpClient whose handler returns one fixed response, so the
 * client's handling of response bodies is tested without a server. A non-JSON failure body becomes
 * the ApiException message, a JSON null body throws even on 200, and a text endpoint returns its
 * body unchanged.
 */
using System.Net;
using System.Text;
using Hts.Core.Api;

namespace Hts.Tests;

public sealed class HtsApiClientTests
{
    /// <summary>Answers every request with one fixed response.</summary>
    private sealed class FixedHandler(HttpStatusCode status, string body, string mediaType = "application/json") : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) });
    }

    /// <summary>
    /// BaseAddress ends with a slash so that relative endpoint paths resolve under /api/v1/. The
    /// handler ignores the request, so every client method gets the same answer.
    /// </summary>
    private static HtsApiClient Client(HttpStatusCode status, string body, string mediaType = "application/json") =>
        new(new HttpClient(new FixedHandler(status, body, mediaType)) { BaseAddress = new Uri("http://127.0.0.1/api/v1/") });

    // A {"message"} failure body is checked against the stand-in (LiveRestTests, LiveAuthTests).
    [Fact]
    public async Task PlainTextFailureBodyBecomesTheMessage()
    {
        var plain = await Assert.ThrowsAsync<ApiException>(() =>
            Client(HttpStatusCode.Forbidden, "차단된 사용자", "text/plain").CancelOrderAsync("A1"));
        Assert.Equal("차단된 사용자", plain.Message);
    }

    [Fact]
    public async Task JsonNullBecomesApiException()
    {
        // The status is 200, so the exception comes from the null body. Its StatusCode carries the
        // response status unchanged.
        var ex = await Assert.ThrowsAsync<ApiException>(() => Client(HttpStatusCode.OK, "null").GetUserAsync());
        Assert.Equal(HttpStatusCode.OK, ex.StatusCode);
    }

    [Fact]
    public async Task TextEndpointReturnsTextAsSent()
    {
        var text = await Client(HttpStatusCode.OK, "주문이 접수되었습니다.", "text/plain").CancelOrderAsync("A1");
        Assert.Equal("주문이 접수되었습니다.", text);
    }
}
