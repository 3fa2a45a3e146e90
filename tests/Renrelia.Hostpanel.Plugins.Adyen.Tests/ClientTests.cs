using System.Net;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Adyen.Tests;

/// <summary>How the client classifies what a failing Adyen answers.</summary>
public sealed class ClientTests
{
    private static Task<AdyenApiException> FailureAsync(HttpMessageHandler adyen)
        => Assert.ThrowsAsync<AdyenApiException>(() => new Harness(adyen, null).CreateAsync());

    [Theory]
    [InlineData(429, "{\"errorCode\":\"702\"}", nameof(AdyenFailureKind.RateLimited), "702")]
    [InlineData(503, "<html>busy</html>", nameof(AdyenFailureKind.ServerError), null)]
    [InlineData(422, "{\"errorCode\":\"a_code_longer_than_thirty_two_chars\"}", nameof(AdyenFailureKind.HttpStatus), null)]
    public async Task An_http_failure_is_classified_and_its_error_code_read_or_dropped(int status, string body, string kind, string? code)
    {
        var failure = await FailureAsync(Answering.Always((HttpStatusCode)status, body));

        Assert.Equal(kind, failure.Kind.ToString());
        Assert.Equal((HttpStatusCode)status, failure.HttpStatus);
        Assert.Equal(code, failure.ErrorCode);
    }

    [Fact]
    public async Task A_success_body_that_is_not_adyens_is_unreadable()
    {
        Assert.Equal(AdyenFailureKind.UnreadableAnswer, (await FailureAsync(Answering.Always(HttpStatusCode.OK, "<html/>"))).Kind);
        var tooLong = new string(' ', 1024 * 1024) + "{}";
        Assert.Equal(AdyenFailureKind.UnreadableAnswer, (await FailureAsync(Answering.Always(HttpStatusCode.OK, tooLong))).Kind);
    }

    [Fact]
    public async Task An_answer_from_another_host_is_refused()
    {
        var adyen = new Answering(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            RequestMessage = new HttpRequestMessage(HttpMethod.Post, "https://elsewhere.example/v71/paymentLinks"),
        });

        Assert.Equal(AdyenFailureKind.RedirectedAway, (await FailureAsync(adyen)).Kind);
    }
}
