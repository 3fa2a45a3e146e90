using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Adyen.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Adyen.Domain;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure;

/// <summary>
/// The real <see cref="IAdyenApi"/>, speaking the Adyen Checkout API over HTTPS through the host's
/// <see cref="PluginHttp"/> façade. The platform owns the <see cref="HttpClient"/>; this class holds only
/// Adyen's own contract — which endpoints, which headers, how a body is read and how a failure is classified.
/// </summary>
internal sealed class AdyenApiClient : IAdyenApi
{
    /// <summary>
    /// The largest answer, in bytes, worth reading before the body stops looking like an Adyen answer.
    /// </summary>
    public const int MaxResponseBytes = 1024 * 1024;

    /// <summary>
    /// The same bound is passed both to the send and to reading the body.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    // Adyen authenticates a call with an API key, carried in this header on every request.
    private const string ApiKeyHeader = "X-API-Key";

    /// <summary>
    /// Sent only when a key is given: creating a link and creating a refund. Reading, expiring and
    /// checking the key send none.
    /// </summary>
    private const string IdempotencyHeader = "Idempotency-Key";

    private readonly HttpClient _http;
    private readonly AdyenClientOptions _options;
    private readonly string _baseAddress;
    private readonly Uri _baseUri;
    private readonly ILogger _logger;
    private readonly PluginHttp _pluginHttp;

    public AdyenApiClient(HttpClient http, AdyenClientOptions options, ILogger logger, TimeProvider clock)
    {
        _http = http;
        _options = options;
        _baseAddress = AdyenEndpoints.BaseAddress(options);
        // Parsed once so the host check has a Uri to compare against. A base address that is not
        // an absolute URI fails here, at construction, not at the first call.
        _baseUri = new Uri(_baseAddress);
        _logger = logger;
        _pluginHttp = new PluginHttp(clock);
    }

    public async Task<AdyenPaymentLink> CreatePaymentLinkAsync(
        PaymentInstruction instruction, string reference, AdyenCurrency currency, AdyenLinkOptions options,
        CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(
            AdyenRequests.CreatePaymentLink(instruction, reference, currency, options, _options.MerchantAccount));

        // The idempotency key is derived from the serialised body itself, so anything that changes
        // what goes into the body changes the key too.
        var text = await SendAsync(
            HttpMethod.Post, AdyenEndpoints.PaymentLinks, AdyenOperation.CreatePaymentLink,
            body, AdyenRequestIds.ForPaymentLink(body), ct);

        return Read<AdyenPaymentLinkWire>(text, AdyenOperation.CreatePaymentLink).ToDomain();
    }

    public async Task<AdyenPaymentLink> GetPaymentLinkAsync(string linkId, CancellationToken ct)
    {
        var text = await SendAsync(
            HttpMethod.Get, AdyenEndpoints.PaymentLink(linkId), AdyenOperation.GetPaymentLink, ct: ct);

        return Read<AdyenPaymentLinkWire>(text, AdyenOperation.GetPaymentLink).ToDomain();
    }

    public async Task<AdyenPaymentLink> ExpirePaymentLinkAsync(string linkId, CancellationToken ct)
    {
        var text = await SendAsync(
            HttpMethod.Patch, AdyenEndpoints.PaymentLink(linkId), AdyenOperation.ExpirePaymentLink,
            JsonSerializer.Serialize(AdyenRequests.ExpirePaymentLink()), ct: ct);

        return Read<AdyenPaymentLinkWire>(text, AdyenOperation.ExpirePaymentLink).ToDomain();
    }

    public async Task VerifyApiKeyAsync(CancellationToken ct)
    {
        // The answer is discarded: only whether the call succeeds matters. This is the one call
        // sent to the management service rather than Checkout.
        await SendAsync(
            HttpMethod.Get, AdyenEndpoints.Me, AdyenOperation.VerifyApiKey, ct: ct,
            baseAddress: AdyenEndpoints.ManagementBaseAddress(_options.Mode));
    }

    public async Task<AdyenRefund> CreateRefundAsync(
        string paymentReference, AdyenCurrency currency, long amountMinor, string hostRefundId,
        string idempotencyKey, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(
            AdyenRequests.Refund(currency, amountMinor, _options.MerchantAccount, hostRefundId));

        // The idempotency key comes from the caller, so a retry with the same key reuses it.
        var text = await SendAsync(
            HttpMethod.Post, AdyenEndpoints.Refunds(paymentReference), AdyenOperation.CreateRefund,
            body, idempotencyKey, ct);

        return Read<AdyenRefundWire>(text, AdyenOperation.CreateRefund).ToDomain();
    }

    /// <summary>
    /// Deserialises an answer, converting a body that is not Adyen's into a typed failure rather than a
    /// raw <see cref="JsonException"/> escaping the client — the caller is owed one exception type.
    /// </summary>
    private static T Read<T>(string text, AdyenOperation operation) where T : class
    {
        try
        {
            // A body that is the JSON literal null deserialises to null and is reported as
            // unreadable, the same as malformed JSON.
            return JsonSerializer.Deserialize<T>(text)
                ?? throw new AdyenApiException(operation, AdyenFailureKind.UnreadableAnswer);
        }
        catch (JsonException)
        {
            throw new AdyenApiException(operation, AdyenFailureKind.UnreadableAnswer);
        }
    }

    /// <summary>
    /// Sends one request and hands back its body as text. Every transport and status failure becomes an
    /// <see cref="AdyenApiException"/>:
    /// <list type="bullet">
    /// <item>a fault the SDK reports is mapped by its <see cref="PluginHttpFault"/>;</item>
    /// <item>an <b>HTTP error</b> reads its body for Adyen's <c>errorCode</c>, populates
    /// <see cref="AdyenApiException.ErrorCode"/>, and classifies the <see cref="HttpStatusCode"/> as
    /// <see cref="AdyenFailureKind.RateLimited"/>, <see cref="AdyenFailureKind.ServerError"/> or
    /// <see cref="AdyenFailureKind.HttpStatus"/>.</item>
    /// </list>
    /// <para>
    /// <paramref name="baseAddress"/> overrides the client's base address for the one call that needs
    /// Adyen's management service instead of the Checkout one.
    /// </para>
    /// </summary>
    private async Task<string> SendAsync(
        HttpMethod method, string path, AdyenOperation operation,
        string? jsonBody = null, string? idempotencyKey = null,
        CancellationToken ct = default, string? baseAddress = null)
    {
        var target = baseAddress ?? _baseAddress;
        // The address is joined as a string rather than through new Uri(Uri, string). A path
        // starting with "/" would replace the base's own path, such as "/v71", instead of
        // extending it.
        using var request = new HttpRequestMessage(method, new Uri(target + path));

        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.TryAddWithoutValidation(ApiKeyHeader, _options.ApiKey);

        if (idempotencyKey != null)
        {
            request.Headers.TryAddWithoutValidation(IdempotencyHeader, idempotencyKey);
        }

        if (jsonBody != null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        // Declared outside the try so a fault raised after the answer arrived can still carry its
        // status. Examples are the host check or the bounded read.
        HttpStatusCode? status = null;

        try
        {
            // Disposing the response releases the connection on every path, including the throws
            // below.
            using var response = await _pluginHttp.SendAsync(_http, request, RequestTimeout, ct);
            status = response.StatusCode;

            // The answer must come from the host the request was sent to.
            PluginHttp.EnsureFinalHost(response, baseAddress != null ? new Uri(baseAddress) : _baseUri);

            // Reading the whole answer inside the same time boundary as the send also lets a hung body
            // time out rather than stall the caller.
            var bytes = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, RequestTimeout, ct);
            var text = Encoding.UTF8.GetString(bytes);

            if (response.IsSuccessStatusCode)
            {
                return text;
            }

            // A failed status still has its body read first, so the error code can be taken from
            // it.
            throw Failure(operation, response.StatusCode, text);
        }
        catch (PluginHttpException ex)
        {
            // Only SDK faults are remapped here. An AdyenApiException thrown above passes through
            // untouched.
            throw FromFault(operation, ex.Fault, status);
        }
    }

    private AdyenApiException FromFault(AdyenOperation operation, PluginHttpFault fault, HttpStatusCode? status)
    {
        _logger.LogWarning("Adyen {Operation} failed: {Fault}", operation, fault);

        // A connection failure or timeout never carries a status, because no answer was received.
        return fault switch
        {
            PluginHttpFault.UnreadableAnswer => new AdyenApiException(operation, AdyenFailureKind.UnreadableAnswer, status),
            PluginHttpFault.RedirectedAway => new AdyenApiException(operation, AdyenFailureKind.RedirectedAway, status),
            PluginHttpFault.ConnectionFailed => new AdyenApiException(operation, AdyenFailureKind.ConnectionFailed),
            PluginHttpFault.Timeout => new AdyenApiException(operation, AdyenFailureKind.Timeout),

            _ => throw new ArgumentOutOfRangeException(nameof(fault), fault, "Unknown HTTP fault."),
        };
    }

    private AdyenApiException Failure(AdyenOperation operation, HttpStatusCode httpStatus, string text)
    {
        var code = ReadErrorCode(text);

        // Only the status and Adyen's error code are logged, never the body.
        _logger.LogWarning("Adyen {Operation} answered HTTP {Status} {ErrorCode}", operation, (int)httpStatus, code);

        return new AdyenApiException(operation, FailureKindOf(httpStatus), httpStatus, code);
    }

    private static AdyenFailureKind FailureKindOf(HttpStatusCode httpStatus) => (int)httpStatus switch
    {
        _ when httpStatus == HttpStatusCode.TooManyRequests => AdyenFailureKind.RateLimited,
        >= 500 => AdyenFailureKind.ServerError,
        _ => AdyenFailureKind.HttpStatus,
    };

    private static string? ReadErrorCode(string text)
    {
        try
        {
            // The status classification stands either way. An error body that is not JSON, such as
            // an HTML page, just yields no code.
            return AdyenErrorCodes.Read(JsonSerializer.Deserialize<AdyenErrorWire>(text)?.ErrorCode);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
