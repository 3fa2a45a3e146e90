// A stand-in for Adyen's Checkout and Management APIs, not Adyen: it answers in memory the calls the
// plugin makes, on the hosts the plugin sends them to, keeping test and live apart by host.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Adyen.StandIn;

/// <summary>
/// Answers what is sent to it as Adyen would, from what was sent: payment links, their expiry, refunds
/// and the API key check. Each environment accepts only its own API key. A link is paid only by
/// <see cref="Pay"/>.
/// </summary>
public sealed class AdyenStandIn(string testApiKey, string? liveApiKey = null, TimeProvider? clock = null) : HttpMessageHandler
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly AdyenEnvironment _test = new(Live: false, testApiKey);
    private readonly AdyenEnvironment _live = new(Live: true, liveApiKey);
    private readonly List<string> _requests = [];

    /// <summary>Every request as "METHOD path", in the order it came.</summary>
    public IReadOnlyList<string> Requests
    {
        get { lock (_requests) { return [.. _requests]; } }
    }

    /// <summary>A copy of the link as it is stored, in either environment, or null.</summary>
    public JsonObject? FindLink(string linkId)
    {
        var env = EnvironmentOf(linkId);
        if (env is null)
        {
            return null;
        }
        lock (env)
        {
            return (JsonObject)env.Links[linkId].DeepClone();
        }
    }

    /// <summary>
    /// The shopper pays the link: it becomes completed with a new PSP reference, and the answer is the
    /// AUTHORISATION notification Adyen would post to the webhook, signed with <paramref name="hmacKey"/> (hex).
    /// </summary>
    public string Pay(string linkId, string hmacKey)
    {
        var env = EnvironmentOf(linkId) ?? throw new ArgumentException("There is no such payment link.", nameof(linkId));
        lock (env)
        {
            var link = env.Links[linkId];
            if (Text(link["status"]) != "active")
            {
                throw new InvalidOperationException("Only an active payment link can be paid.");
            }
            var pspReference = NewId(string.Empty);
            link["status"] = "completed";
            link["updatedAt"] = Now();
            env.PaidLinks[pspReference] = linkId;
            var item = new JsonObject
            {
                ["amount"] = link["amount"]?.DeepClone(),
                ["eventCode"] = "AUTHORISATION",
                ["merchantAccountCode"] = link["merchantAccount"]?.DeepClone(),
                ["merchantReference"] = link["reference"]?.DeepClone(),
                ["pspReference"] = pspReference,
                ["success"] = "true",
            };
            item["additionalData"] = new JsonObject { ["hmacSignature"] = Sign(item, hmacKey) };
            return new JsonObject
            {
                ["live"] = env.Live ? "true" : "false",
                ["notificationItems"] = new JsonArray(new JsonObject { ["NotificationRequestItem"] = item }),
            }.ToJsonString();
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri ?? throw new ArgumentException("The request has no address.", nameof(request));
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        lock (_requests)
        {
            _requests.Add($"{request.Method} {uri.AbsolutePath}");
        }
        var (env, management, basePath) = uri.Host switch
        {
            "checkout-test.adyen.com" => (_test, false, "/v71"),
            "management-test.adyen.com" => (_test, true, "/v3"),
            "management-live.adyen.com" => (_live, true, "/v3"),
            var host when host.EndsWith("-checkout-live.adyenpayments.com", StringComparison.Ordinal) => (_live, false, "/checkout/v71"),
            _ => throw new HttpRequestException($"No such host: {uri.Host}."),
        };
        HttpResponseMessage response;
        lock (env)
        {
            response = uri.AbsolutePath.StartsWith(basePath + "/", StringComparison.Ordinal)
                ? Answer(env, management, request, uri.AbsolutePath[basePath.Length..], body)
                : Error(HttpStatusCode.NotFound, "notFound");
        }
        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage Answer(AdyenEnvironment env, bool management, HttpRequestMessage request, string path, string? body)
    {
        if (env.ApiKey is null || Header(request, "X-API-Key") != env.ApiKey)
        {
            return Error(HttpStatusCode.Unauthorized, "unauthorized");
        }
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var idempotencyKey = Header(request, "Idempotency-Key");
        return (management, request.Method.Method, segments) switch
        {
            (true, "GET", ["me"]) => Json(HttpStatusCode.OK, new JsonObject { ["active"] = true }),
            (false, "POST", ["paymentLinks"]) => CreateLink(env, body, idempotencyKey),
            (false, "GET", ["paymentLinks", var id]) => env.Links.TryGetValue(id, out var link)
                ? Json(HttpStatusCode.OK, link)
                : Error(HttpStatusCode.NotFound, "paymentLinkNotFound"),
            (false, "PATCH", ["paymentLinks", var id]) => ExpireLink(env, id, body),
            (false, "POST", ["payments", var pspReference, "refunds"]) => Refund(env, pspReference, body, idempotencyKey),
            _ => Error(HttpStatusCode.NotFound, "notFound"),
        };
    }

    private HttpResponseMessage CreateLink(AdyenEnvironment env, string? body, string? idempotencyKey)
    {
        if (idempotencyKey is not null && env.LinksByKey.TryGetValue(idempotencyKey, out var earlier))
        {
            return Json(HttpStatusCode.Created, env.Links[earlier]);
        }
        if (Parse(body) is not { } link)
        {
            return Error(HttpStatusCode.UnprocessableEntity, "invalidBody");
        }
        var id = NewId("PL");
        link["id"] = id;
        link["status"] = "active";
        link["url"] = $"https://{(env.Live ? "pay" : "test")}.adyen.link/{id}";
        link["updatedAt"] = Now();
        env.Links[id] = link;
        if (idempotencyKey is not null)
        {
            env.LinksByKey[idempotencyKey] = id;
        }
        return Json(HttpStatusCode.Created, link);
    }

    private HttpResponseMessage ExpireLink(AdyenEnvironment env, string id, string? body)
    {
        if (!env.Links.TryGetValue(id, out var link))
        {
            return Error(HttpStatusCode.NotFound, "paymentLinkNotFound");
        }
        if (Text(Parse(body)?["status"]) != "expired")
        {
            return Error(HttpStatusCode.UnprocessableEntity, "invalidStatus");
        }
        // Only an active link expires; a paid or expired one stays as it is.
        if (Text(link["status"]) == "active")
        {
            link["status"] = "expired";
            link["updatedAt"] = Now();
        }
        return Json(HttpStatusCode.OK, link);
    }

    private HttpResponseMessage Refund(AdyenEnvironment env, string pspReference, string? body, string? idempotencyKey)
    {
        if (!env.PaidLinks.ContainsKey(pspReference))
        {
            return Error(HttpStatusCode.UnprocessableEntity, "unknownPspReference");
        }
        if (idempotencyKey is not null && env.RefundsByKey.TryGetValue(idempotencyKey, out var earlier))
        {
            return Json(HttpStatusCode.Created, earlier);
        }
        if (Parse(body) is not { } sent)
        {
            return Error(HttpStatusCode.UnprocessableEntity, "invalidBody");
        }
        var refund = new JsonObject
        {
            ["pspReference"] = NewId(string.Empty),
            ["paymentPspReference"] = pspReference,
            ["status"] = "received",
            ["amount"] = sent["amount"]?.DeepClone(),
            ["reference"] = sent["reference"]?.DeepClone(),
        };
        if (idempotencyKey is not null)
        {
            env.RefundsByKey[idempotencyKey] = refund;
        }
        return Json(HttpStatusCode.Created, refund);
    }

    /// <summary>Adyen's HMAC over the signed fields, each escaped, joined by colons.</summary>
    private static string Sign(JsonObject item, string hexKey)
    {
        string?[] fields =
        [
            Text(item["pspReference"]), Text(item["originalReference"]), Text(item["merchantAccountCode"]),
            Text(item["merchantReference"]), item["amount"]?["value"]?.ToJsonString(), Text(item["amount"]?["currency"]),
            Text(item["eventCode"]), Text(item["success"]),
        ];
        var signed = string.Join(':', fields.Select(field => (field ?? string.Empty).Replace("\\", "\\\\").Replace(":", "\\:")));
        return Convert.ToBase64String(HMACSHA256.HashData(Convert.FromHexString(hexKey), Encoding.UTF8.GetBytes(signed)));
    }

    private AdyenEnvironment? EnvironmentOf(string linkId)
    {
        foreach (var env in new[] { _test, _live })
        {
            lock (env)
            {
                if (env.Links.ContainsKey(linkId))
                {
                    return env;
                }
            }
        }
        return null;
    }

    private string Now() => _clock.GetUtcNow().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();

    private static string? Header(HttpRequestMessage request, string name)
        => request.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static JsonObject? Parse(string? body)
    {
        try
        {
            return JsonNode.Parse(body ?? string.Empty) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, JsonNode body)
        => new(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Error(HttpStatusCode status, string errorCode)
        => Json(status, new JsonObject { ["status"] = (int)status, ["errorCode"] = errorCode });

    /// <summary>One environment, test or live: its API key and what was made in it.</summary>
    private sealed record AdyenEnvironment(bool Live, string? ApiKey)
    {
        public Dictionary<string, JsonObject> Links { get; } = [];
        public Dictionary<string, string> LinksByKey { get; } = [];
        public Dictionary<string, string> PaidLinks { get; } = [];
        public Dictionary<string, JsonObject> RefundsByKey { get; } = [];
    }
}
