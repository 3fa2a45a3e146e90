/*
 * Takes Adyen notification posts on the front-end route and answers them with plain text. A call
 * is checked in order: route, then configuration, then body size, then every item the reader
 * returns for mode, merchant account and signature. One failing item refuses the whole call. Items
 * that are not authorisations are only logged. Successful authorisations that carry an own
 * merchant reference and a PSP reference are recorded one after another in the reference store. A
 * full store stops the call with 503; otherwise it is acknowledged with 200.
 */
using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Adyen.Domain;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Adyen.Application;

/// <summary>
/// The front-end notification path: records the PSP reference an authorisation
/// notification reports against its merchant reference and acknowledges the notification.
/// </summary>
internal sealed class AdyenWebhookEndpoint
{
    /// <summary>
    /// Compared with call.Route as an exact, case-sensitive string, so a trailing slash or
    /// different casing gets the 404 reply.
    /// </summary>
    public const string Route = "/webhook";

    /// <summary>At the most this many items per call.</summary>
    public const int MaxItems = 10;

    /// <summary>The largest body accepted, 256 KB.</summary>
    public const int MaxBodyBytes = 256 * 1024;

    private const string TextPlain = "text/plain; charset=utf-8";
    /// <summary>
    /// Sent with 200 only after every item is verified and no recording found the store full.
    /// </summary>
    private const string Acknowledged = "[accepted]";
    private const string Refused = "Invalid notification";
    private const string NotConfigured = "Webhook is not configured";
    /// <summary>
    /// Sent with 503 when a recording reports StoreFull, instead of the acknowledgement.
    /// </summary>
    private const string StoreFull = "Try again later";
    private const string RouteNotFoundCode = "route_not_found";

    /// <summary>
    /// Each item's Live flag must equal whether this is Live, so a test notification is refused in
    /// Live mode and the other way round.
    /// </summary>
    private readonly AdyenMode _mode;
    /// <summary>
    /// A null account or key counts as not configured, and every webhook is refused with 400.
    /// </summary>
    private readonly string? _merchantAccount;
    private readonly string? _hmacKey;
    private readonly IAdyenNotificationReader _reader;
    private readonly AdyenPaymentReferenceStore _references;
    private readonly ILogger _logger;

    public AdyenWebhookEndpoint(
        AdyenMode mode,
        string? merchantAccount,
        string? hmacKey,
        IAdyenNotificationReader reader,
        AdyenPaymentReferenceStore references,
        ILogger logger)
    {
        _mode = mode;
        _merchantAccount = merchantAccount;
        _hmacKey = hmacKey;
        _reader = reader;
        _references = references;
        _logger = logger;
    }

    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        // A null call throws instead of getting the 404 reply.
        ArgumentNullException.ThrowIfNull(call);

        // Other areas, methods and routes get 404 before the configuration is looked at.
        if (call.Area != PluginArea.Frontend
            || call.Method != PluginRouteMethod.Post
            || call.Route != Route)
        {
            return PluginReply.Problem(404, RouteNotFoundCode, null);
        }

        // Binds non-null locals for the checks below; a key that IsWellFormedKey rejects is
        // treated like a missing one.
        if (_merchantAccount is not { } merchantAccount || _hmacKey is not { } hmacKey
            || !AdyenWebhookSignature.IsWellFormedKey(hmacKey))
        {
            _logger.LogWarning(
                "An Adyen webhook arrived but the {Mode} mode has no usable merchant account and HMAC key, so it cannot be verified",
                _mode);
            return Text(HttpStatusCode.BadRequest, NotConfigured);
        }

        // Checked before the reader runs. A body of exactly 262144 bytes passes; 262145 is
        // refused.
        if (call.Body.Length > MaxBodyBytes)
        {
            _logger.LogWarning(
                "An Adyen webhook was refused: its body is larger than the {Limit} bytes allowed",
                MaxBodyBytes);
            return Text(HttpStatusCode.BadRequest, Refused);
        }

        IReadOnlyList<AdyenNotification>? items = _reader.Read(call.Body.Span);
        // All-or-nothing: with 11 items, or 10 items where one has a bad signature, nothing is
        // logged or recorded and 400 is returned.
        if (items is null || items.Count == 0 || items.Count > MaxItems
            || !items.All(item => IsVerified(item, merchantAccount, hmacKey)))
        {
            _logger.LogWarning(
                "An Adyen webhook was refused: it is unreadable, holds no item or too many, or an item is not of the {Mode} mode and merchant account or has no valid signature",
                _mode);
            return Text(HttpStatusCode.BadRequest, Refused);
        }

        // Runs over all items before any recording, so these log lines are written even if
        // recording later stops on a full store.
        foreach (AdyenNotification item in items.Where(IsToReport))
        {
            LogReported(item);
        }

        foreach (AdyenNotification item in items.Where(IsToRecord))
        {
            // The lock inside RecordAsync serialises these writes with any other call recording at
            // the same time.
            AdyenRecordOutcome outcome = await _references.RecordAsync(
                item.MerchantReference ?? string.Empty, item.PspReference ?? string.Empty, ct);
            // Returns at the first full store. Items recorded before it stay recorded, and later
            // items are not tried.
            if (outcome == AdyenRecordOutcome.StoreFull)
            {
                _logger.LogWarning(
                    "An Adyen authorisation could not be recorded because the plugin store is full");
                return Text(HttpStatusCode.ServiceUnavailable, StoreFull);
            }

            // Only a Conflict produces a log line here.
            LogOutcome(outcome);
        }

        return Text(HttpStatusCode.OK, Acknowledged);
    }

    private static PluginReply Text(HttpStatusCode status, string body)
        => PluginReply.Raw((int)status, Encoding.UTF8.GetBytes(body), TextPlain);

    private void LogOutcome(AdyenRecordOutcome outcome)
    {
        switch (outcome)
        {
            case AdyenRecordOutcome.Recorded:
            case AdyenRecordOutcome.AlreadyRecorded:
            // The caller has already logged and returned on StoreFull, so nothing more is written.
            case AdyenRecordOutcome.StoreFull:
                return;
            case AdyenRecordOutcome.Conflict:
                _logger.LogWarning(
                    "An Adyen authorisation named a second payment reference for a payment that already has one, so it was ignored");
                return;
            // An outcome outside the enum throws, and the exception leaves HandleAsync unhandled.
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(outcome), outcome, "Unknown record outcome.");
        }
    }

    /// <summary>
    /// Whether the item is worth a log line here: every event but an authorisation or an
    /// unknown one is, for a refused refund or cancellation is the reason a refund did not
    /// return, and chargebacks and recurring contracts are not handled by this plugin.
    /// </summary>
    private static bool IsToReport(AdyenNotification item)
    {
        AdyenEventCode eventCode = AdyenWire.ReadEventCode(item.EventCode);
        return eventCode switch
        {
            AdyenEventCode.Authorisation or AdyenEventCode.Unknown => false,
            _ => true,
        };
    }

    private void LogReported(AdyenNotification item)
    {
        AdyenEventCode eventCode = AdyenWire.ReadEventCode(item.EventCode);
        // Chargeback-type events always warn. A refund or cancellation warns when Success is false
        // or null.
        bool isWarning = eventCode is AdyenEventCode.Chargeback
                or AdyenEventCode.NotificationOfChargeback or AdyenEventCode.RequestForInformation
            || ((eventCode is AdyenEventCode.Refund or AdyenEventCode.Cancellation)
                && item.Success != true);
        // The merchant reference is logged only when IsOwn accepts it; otherwise null is logged in
        // its place.
        _logger.Log(
            isWarning ? LogLevel.Warning : LogLevel.Information,
            "An Adyen {EventCode} notification arrived for merchant reference {MerchantReference}, success {Success}",
            eventCode,
            AdyenPaymentReferences.IsOwn(item.MerchantReference) ? item.MerchantReference : null,
            item.Success);
    }

    /// <summary>
    /// Needs a successful authorisation, an own merchant reference and a non-blank PSP reference.
    /// Failed authorisations are neither recorded nor reported.
    /// </summary>
    private static bool IsToRecord(AdyenNotification item)
        => item.IsSuccessfulAuthorisation() && AdyenPaymentReferences.IsOwn(item.MerchantReference)
           && !string.IsNullOrWhiteSpace(item.PspReference);

    /// <summary>
    /// The signature check comes last, after the cheap mode and merchant-account comparisons; the
    /// account must match exactly, with case.
    /// </summary>
    private bool IsVerified(
        AdyenNotification item, string merchantAccount, string hmacKey)
        => item.Live == (_mode == AdyenMode.Live)
           && string.Equals(item.MerchantAccountCode, merchantAccount, StringComparison.Ordinal)
           && AdyenWebhookSignature.IsValid(item, hmacKey);
}
