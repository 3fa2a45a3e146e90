/*
 * Names the ways an Adyen call can fail: settings, currency, link and refund rules, then transport
 * and HTTP results. Numbering starts at 1, so the default value 0 is no named kind.
 */
namespace Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

/// <summary>How an Adyen call failed.</summary>
internal enum AdyenFailureKind
{
    SettingMissing = 1,
    SettingInvalid = 2,
    SameKeyForBothModes = 3,
    UnsupportedCurrency = 4,
    OtherModeHasPayment = 5,
    AnswerForAnotherLink = 6,
    LinkNotPaid = 7,
    AmountUnreadable = 8,
    RefundExceedsPayment = 9,
    LinkWithoutReference = 10,
    PaymentReferenceMissing = 11,
    Timeout = 12,
    ConnectionFailed = 13,
    HttpStatus = 14,
    UnreadableAnswer = 15,
    RedirectedAway = 16,
    LinkNotUsable = 17,
    ExpireNotConfirmed = 18,
    RefundNotAccepted = 19,
    PaymentReferenceExpired = 20,
    RateLimited = 21,
    ServerError = 22,
}
