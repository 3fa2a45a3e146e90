using System.Net;

using Renrelia.Hostpanel.Plugins.Adyen.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Adyen.Domain;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Exceptions;

using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Adyen.Application;

/// <summary>
/// Takes a payment through an Adyen hosted payment link, and answers the webhook Adyen sends for it.
/// </summary>
public sealed class AdyenPaymentGateway : PaymentGatewayBase, IPaymentPlugin, IPluginEndpoints, IPluginStatus
{
    public const string PluginId = "adyen";
    private const string DefaultCurrency = "EUR";
    private readonly ILogger<AdyenPaymentGateway> _logger;
    private readonly HttpClient _http;
    private readonly TimeProvider _clock;
    private readonly AdyenPaymentReferenceStore _references;
    private readonly AdyenOtherModeCheck _otherModes;

    public AdyenPaymentGateway(
        IConfiguration configuration,
        ILogger<AdyenPaymentGateway> logger,
        IHttpClientFactory httpClientFactory,
        IPluginStore store) : this(configuration, logger, httpClientFactory.CreateClient("adyen"), store, TimeProvider.System)
    {
    }

    // `IHttpClientFactory` is the composition root's; a test creates one client and hands it over.
    internal AdyenPaymentGateway(
        IConfiguration configuration,
        ILogger<AdyenPaymentGateway> logger,
        HttpClient httpClient,
        IPluginStore store,
        TimeProvider clock) : base(PluginId, configuration, logger)
    {
        _logger = logger;
        _http = httpClient;
        _clock = clock;
        _references = new AdyenPaymentReferenceStore(store, clock);
        // The check is given this class's own setting reader and client factory, so it sees the
        // same settings and validation as the rest of the plugin.
        _otherModes = new AdyenOtherModeCheck(Setting, CreateClient);
    }

    /// <summary>
    /// The currency the plugin charges in; EUR when none is configured.
    /// </summary>
    public string CurrencyCode => ConfiguredCurrency().Alpha;
    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // Checked before anything is sent to Adyen, so a bad return address costs no payment link.
        if (!Uri.TryCreate(instruction.ReturnUrl, UriKind.Absolute, out var returnUri) || returnUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("The return URL must be an absolute https address.", nameof(instruction));
        }
        var linkId = AdyenPaymentReferences.ForOrder(instruction.OrderNumber);
        RequirePositiveAmount(instruction.AmountMinor, nameof(instruction));
        var link = await CreateClient().CreatePaymentLinkAsync(
            instruction, linkId, ConfiguredCurrency(), ReadLinkOptions(), ct);
        // An answer without an id, without a URL, or pointing anywhere but an https Adyen host is
        // refused, so the customer is never sent to it.
        if (string.IsNullOrEmpty(link.Id) || link.Url is null || !AdyenHosts.IsAdyenHttpsUrl(link.Url))
        {
            throw new AdyenApiException(AdyenOperation.CreatePaymentLink, AdyenFailureKind.LinkNotUsable);
        }
        return new PaymentSession(link.Id, link.Url);
    }
    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        // A blank id is refused before any request is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);
        try
        {
            var link = await CreateClient().GetPaymentLinkAsync(gatewayOrderId, ct);
            // The store is read only for a paid link, and the reference stays null otherwise.
            var reference = AdyenPaymentLinkStatusMapper.IsPaid(link) ? await RecordedReferenceAsync(link, ct) : null;
            return AdyenPaymentLinkStatusMapper.Map(link, gatewayOrderId, reference, _logger);
        }
        catch (AdyenApiException ex) when (ex.HttpStatus == HttpStatusCode.NotFound)
        {
            // A link not found in the configured mode may exist in the other one; only a link found in
            // neither environment is a failure.
            await _otherModes.ThrowWhenInTheOtherModeAsync(ConfiguredMode(), gatewayOrderId, ct);
            return new GatewayPaymentStatus(GatewayPaymentState.Failed, ErrorCode: ex.ErrorCode);
        }
    }

    /// <summary>
    /// Refunds an amount of the payment taken through a payment link.
    /// </summary>
    public async Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct)
    {
        // With no host refund id, the request id is not tied to a host refund. Earlier refunds
        // count as zero, so only this amount is held against the payment.
        return await RefundCoreAsync(gatewayOrderId, amountMinor, hostRefundId: null, alreadyRefundedMinor: 0, transactionId: null, ct);
    }

    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.RefundId);
        // A negative count of earlier refunds is refused here instead of entering the cap check.
        ArgumentOutOfRangeException.ThrowIfNegative(instruction.AlreadyRefundedMinor);
        return await RefundCoreAsync(instruction.GatewayOrderId, instruction.AmountMinor, instruction.RefundId, instruction.AlreadyRefundedMinor, instruction.TransactionId, ct);
    }

    /// <summary>
    /// Cancels a payment by expiring its payment link, unless the link already has an outcome.
    /// </summary>
    public async Task<PaymentCancelResult> CancelAsync(string gatewayOrderId, CancellationToken ct)
    {
        // A blank id is refused before any request is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);
        var client = CreateClient();
        var link = await client.GetPaymentLinkAsync(gatewayOrderId, ct);
        // The outcome is read from this answer, so an answer about a different link is refused first.
        RequireLinkFor(link, gatewayOrderId);
        // An expired, paid or pending link already has its outcome and is not expired again.
        if (OutcomeOf(link) is { } outcome)
        {
            return outcome;
        }
        var expired = await client.ExpirePaymentLinkAsync(gatewayOrderId, ct);
        RequireLinkFor(expired, gatewayOrderId);
        // A link still active after the request was not expired.
        return OutcomeOf(expired)
            ?? throw new AdyenApiException(AdyenOperation.ExpirePaymentLink, AdyenFailureKind.ExpireNotConfirmed);
    }
    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        IAdyenApi client;
        try
        {
            // Throws AdyenRefusalException for an invalid mode, a missing key, merchant account or
            // live prefix, or one key shared by both modes.
            client = CreateClient();
        }
        catch (AdyenRefusalException)
        {
            // GetStatusAsync reports instead of throwing on a setting that is wrong or missing: it runs
            // while the admin is filling them in.
            return new PluginStatusReport(PluginHealth.Unhealthy,
                "The mode, the API key, the merchant account or the live URL prefix is missing or not valid.");
        }
        try
        {
            await client.VerifyApiKeyAsync(ct);
        }
        catch (AdyenApiException ex)
        {
            _logger.LogWarning("The Adyen connection check failed with HTTP status {Status}", (int?)ex.HttpStatus);
            // A missing HTTP status falls to the last arm, so an exception with no status is
            // reported as unreachable rather than as a key problem.
            return ex.HttpStatus switch
            {
                HttpStatusCode.Unauthorized => new PluginStatusReport(PluginHealth.Unhealthy,
                    "Adyen does not accept the API key for this mode."),
                HttpStatusCode.Forbidden => new PluginStatusReport(PluginHealth.Degraded,
                    "The API key is accepted but may not read its own credential, so its roles could not be checked."),
                _ => new PluginStatusReport(PluginHealth.Unhealthy, "Adyen could not be reached or answered with an error.")
            };
        }
        // The mode was read without error inside CreateClient just above, so an invalid mode is
        // already reported by the first catch.
        var keys = AdyenConfigKeys.For(ConfiguredMode());
        // A missing HMAC key only degrades the report, because payments and refunds go through
        // without it.
        return Setting(keys.HmacKey) is null
            ? new PluginStatusReport(PluginHealth.Degraded,
                "Connected, but the HMAC key of this mode is not set, so webhooks are not verified.")
            : new PluginStatusReport(PluginHealth.Healthy, "Connected to Adyen.");
    }

    /// <summary>
    /// Answers the webhook that Adyen sends, with the merchant account and HMAC key of the configured mode.
    /// </summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);
        // Mode and settings are read on every call, so a settings change applies to the next
        // webhook. A missing merchant account or HMAC key is passed on as null.
        var mode = ConfiguredMode();
        var keys = AdyenConfigKeys.For(mode);
        var endpoint = new AdyenWebhookEndpoint(
            mode, Setting(keys.MerchantAccount), Setting(keys.HmacKey),
            new AdyenNotificationReader(), _references, _logger);
        return await endpoint.HandleAsync(call, ct);
    }

    /// <summary>
    /// Zero is refused along with negative amounts.
    /// </summary>
    private static void RequirePositiveAmount(long amountMinor, string paramName)
    {
        if (amountMinor <= 0)
        {
            throw new ArgumentOutOfRangeException(paramName,
                amountMinor, "An amount must be positive.");
        }
    }
    private static void RequireLinkFor(AdyenPaymentLink link, string requestedId)
    {
        if (!link.IsFor(requestedId))
        {
            throw new AdyenRefusalException(AdyenFailureKind.AnswerForAnotherLink,
                "Adyen: the answer is not for the payment link that was asked for, so it is not acted on.");
        }
    }
    private static PaymentCancelResult? OutcomeOf(AdyenPaymentLink link) => AdyenWire.ReadLinkStatus(link.Status) switch
    {
        // A link that is still active has no cancellation outcome yet.
        AdyenLinkStatus.Active => null,
        AdyenLinkStatus.Expired => new PaymentCancelResult(PaymentCancelOutcome.Voided, link.Id),
        AdyenLinkStatus.PaymentPending or AdyenLinkStatus.Completed or AdyenLinkStatus.Paid
            or AdyenLinkStatus.Unknown
            => new PaymentCancelResult(PaymentCancelOutcome.AlreadyResolved, link.Id),
        var unreachable => throw new ArgumentOutOfRangeException(nameof(link), unreachable, "Unknown Adyen link status.")
    };

    /// <summary>
    /// Refunds the payment taken through a payment link, after checking that the link is paid and that the
    /// refund, together with what was refunded before, does not exceed what was paid.
    /// </summary>
    private async Task<string> RefundCoreAsync(string gatewayOrderId, long amountMinor, string? hostRefundId, long alreadyRefundedMinor, string? transactionId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);
        RequirePositiveAmount(amountMinor, nameof(amountMinor));
        var client = CreateClient();
        // The link is read first so a refund is sent in the currency the payment was taken in and for an
        // amount that fits what it was paid for.
        var link = await client.GetPaymentLinkAsync(gatewayOrderId, ct);
        // The currency and amount below are taken from this answer, so an answer about a different
        // link is refused before anything is read from it.
        RequireLinkFor(link, gatewayOrderId);
        if (!AdyenPaymentLinkStatusMapper.IsPaid(link))
        {
            throw new AdyenRefusalException(AdyenFailureKind.LinkNotPaid,
                "Adyen: the payment link is not paid, so it cannot be refunded.");
        }
        // The currency and the size of the payment both come from Adyen's own answer.
        var currency = AdyenCurrencies.FromAlpha(link.CurrencyCode)
            ?? throw new AdyenRefusalException(AdyenFailureKind.UnsupportedCurrency,
                "Adyen: the payment link is in a currency this plugin does not charge in, so it cannot be refunded.");
        if (link.AmountMinor is not { } paidMinor)
        {
            throw new AdyenRefusalException(AdyenFailureKind.AmountUnreadable,
                "Adyen: the payment link holds no amount that can be read, so it cannot be refunded.");
        }
        // A refund beyond what was paid, counting earlier refunds, is refused before it is sent.
        if (amountMinor > paidMinor || alreadyRefundedMinor > paidMinor - amountMinor)
        {
            // Reached when the refund exceeds what was paid. The second test subtracts instead of
            // adding, so it cannot overflow, and because the amount is already at most the payment
            // here, the difference is never negative. For example, with 1000 paid and 600 asked:
            // 500 refunded before gives 500 > 400 and is refused, while 400 before brings the
            // total to exactly 1000 and passes.
            throw new AdyenRefusalException(AdyenFailureKind.RefundExceedsPayment,
                "Adyen: the refund would exceed what the payment link was paid for.");
        }

        // The payment id the host reported, when it is not the payment link's id; otherwise the reference
        // recorded through the webhook.
        var paymentReference = ReportedPaymentReference(transactionId, gatewayOrderId)
            ?? await FindPaymentReferenceAsync(link, ct);
        // A retry of the same refund carries this id, so Adyen answers that refund instead of
        // paying a second one.
        var requestId = hostRefundId is null
            ? AdyenRequestIds.ForRefund()
            : AdyenRequestIds.ForRefund(hostRefundId);
        var refund = await client.CreateRefundAsync(paymentReference, currency,
            amountMinor, hostRefundId, requestId, ct);
        var status = AdyenWire.ReadRefundStatus(refund.Status);
        if (string.IsNullOrEmpty(refund.Id) || !string.Equals(refund.PaymentId, paymentReference, StringComparison.Ordinal)
            || status != AdyenRefundStatus.Received)
        {
            // Anything but a received refund of this link's payment is not accepted.
            _logger.LogWarning("Adyen refund of payment link {LinkId} ended with status {Status}", gatewayOrderId, status);
            throw new AdyenApiException(AdyenOperation.CreateRefund, AdyenFailureKind.RefundNotAccepted);
        }
        return refund.Id;
    }

    /// <summary>
    /// The payment id the host reported, when it is set and not the link's id.
    /// </summary>
    private static string? ReportedPaymentReference(string? transactionId, string gatewayOrderId)
        => !string.IsNullOrWhiteSpace(transactionId) && !string.Equals(transactionId, gatewayOrderId, StringComparison.Ordinal)
            ? transactionId
            : null;

    /// <summary>
    /// The payment reference the webhook recorded for the link, or null when the link carries no reference
    /// or none is on file.
    /// </summary>
    private async Task<string?> RecordedReferenceAsync(AdyenPaymentLink link, CancellationToken ct)
        => string.IsNullOrWhiteSpace(link.Reference)
            ? null
            : await _references.FindAsync(link.Reference, ct);

    /// <summary>
    /// The reference a refund is taken against, recorded through this plugin's webhook. A payment without
    /// one is refused with the reason rather than sent to Adyen to be refused there.
    /// </summary>
    private async Task<string> FindPaymentReferenceAsync(AdyenPaymentLink link, CancellationToken ct)
    {
        var reference = await RecordedReferenceAsync(link, ct);
        if (!string.IsNullOrWhiteSpace(reference))
        {
            return reference;
        }
        // Reached only with no reference on file. The checks below only choose which reason the
        // admin is given.
        if (string.IsNullOrWhiteSpace(link.Reference))
        {
            throw new AdyenRefusalException(AdyenFailureKind.LinkWithoutReference,
                "Adyen: the payment link carries no reference, so its payment cannot be found.");
        }
        // A payment older than the store keeps references for can no longer be refunded from here.
        if (link.UpdatedAt is { } updatedAt && _clock.GetUtcNow() - updatedAt >= AdyenPaymentReferenceStore.Retention)
        {
            throw new AdyenRefusalException(AdyenFailureKind.PaymentReferenceExpired,
                $"Adyen: this payment is older than the {AdyenPaymentReferenceStore.Retention.TotalDays} days the "
                + "plugin keeps a payment reference for, so it cannot be refunded from here. Refund it in the Adyen Customer Area.");
        }
        // Also reached when the link has no update time, because its age cannot be judged.
        throw new AdyenRefusalException(AdyenFailureKind.PaymentReferenceMissing,
            "Adyen: the payment reference of this payment has not been received through the webhook, so it cannot be refunded yet. Check that the webhook of the merchant account points at this plugin's callback address.");
    }

    /// <summary>
    /// The options the payment page is created with, from the configured limits. Read when a page is made,
    /// because the limits govern the page being made.
    /// </summary>
    private AdyenLinkOptions ReadLinkOptions()
        => AdyenLinkOptions.FromSettings(
            Setting(AdyenConfigKeys.LinkExpiryDays), Setting(AdyenConfigKeys.AllowedPaymentMethods),
            Setting(AdyenConfigKeys.BlockedPaymentMethods), _clock.GetUtcNow());
    /// <summary>
    /// The mode is read on every call, so switching between test and live needs no restart.
    /// </summary>
    private IAdyenApi CreateClient() => CreateClient(ConfiguredMode());

    /// <summary>
    /// The client for a named mode, with the API key, merchant account and, for live, the URL prefix
    /// configured for that mode.
    /// </summary>
    private IAdyenApi CreateClient(AdyenMode mode)
    {
        var keys = AdyenConfigKeys.For(mode);
        // Settings are required in this order, so the first missing one is the one named in the
        // error.
        var apiKey = RequiredSetting(keys.ApiKey);
        var merchantAccount = RequiredSetting(keys.MerchantAccount);
        // Only the live environment takes a URL prefix.
        var liveUrlPrefix = mode == AdyenMode.Live ? RequiredSetting(AdyenConfigKeys.LiveUrlPrefix) : null;
        // The same key in both modes would make the environments impossible to tell apart.
        if (_otherModes.SharesTheKeyWithTheOtherMode(mode, apiKey))
        {
            throw new AdyenRefusalException(AdyenFailureKind.SameKeyForBothModes,
                $"Adyen: the '{AdyenConfigKeys.TestApiKey}' and '{AdyenConfigKeys.LiveApiKey}' settings hold the same key, so the environments cannot be told apart.");
        }
        var options = new AdyenClientOptions(mode, apiKey, merchantAccount, liveUrlPrefix);

        // A new client is made per call over the one shared HttpClient, with the settings as they
        // are now.
        return new AdyenApiClient(_http, options, _logger, _clock);
    }

    /// <summary>
    /// Surrounding spaces are trimmed, and a setting that is empty or only spaces counts as unset,
    /// so "  " gives null.
    /// </summary>
    private string? Setting(string key) => GetConfig(key)?.Trim() is { Length: > 0 } value ? value : null;

    private string RequiredSetting(string key)
        => Setting(key) ?? throw new AdyenRefusalException(AdyenFailureKind.SettingMissing,
            $"Adyen: '{key}' setting is required.");

    private AdyenMode ConfiguredMode()
        => AdyenModes.Read(Setting(AdyenConfigKeys.Mode))
            ?? throw new AdyenRefusalException(AdyenFailureKind.SettingInvalid,
                $"Adyen: the '{AdyenConfigKeys.Mode}' setting must be '{AdyenModes.NameOf(AdyenMode.Test)}' or "
                + $"'{AdyenModes.NameOf(AdyenMode.Live)}'.");

    private AdyenCurrency ConfiguredCurrency()
    {
        // A blank currency setting falls back to EUR, because Setting turns blanks into null.
        var alpha = Setting(AdyenConfigKeys.Currency) ?? DefaultCurrency;
        return AdyenCurrencies.FromAlpha(alpha)
            ?? throw new AdyenRefusalException(AdyenFailureKind.UnsupportedCurrency,
                $"Adyen: '{alpha}' is not a currency this plugin charges in.");
    }
}
