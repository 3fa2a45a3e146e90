namespace Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

/// <summary>
/// The event codes an Adyen notification carries. Anything not named here is answered
/// as <see cref="Unknown"/>.
/// </summary>
internal enum AdyenEventCode
{
    /// <summary>
    /// Starts at 1, so a default value is neither Unknown nor a named code.
    /// </summary>
    Unknown = 1,
    Authorisation = 2,
    Refund = 3,
    Cancellation = 4,
    Chargeback = 5,
    NotificationOfChargeback = 6,
    RequestForInformation = 7,
    RecurringContract = 8,
}
