using System.Net;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Exceptions;

/// <summary>
/// A failure talking to Adyen, classified — the one error type the client maps a wire failure onto.
/// A caller reads <see cref="Kind"/> rather than parsing the message.
/// </summary>
internal sealed class AdyenApiException(
    AdyenOperation operation,
    AdyenFailureKind kind,
    HttpStatusCode? httpStatus = null,
    string? errorCode = null)
    : Exception(BuildMessage(operation, kind, httpStatus, errorCode))
{
    /// <summary>The failure's classification. <seealso cref="AdyenFailureKind"/></summary>
    public AdyenFailureKind Kind { get; } = kind;

    /// <summary>
    /// Null when no HTTP answer was received, or when a success body could not be read. The mode
    /// guard relies on this being exactly NotFound for a 404.
    /// </summary>
    public HttpStatusCode? HttpStatus { get; } = httpStatus;

    /// <summary>
    /// Adyen's own error code, or <see langword="null"/> when the answer carried none.
    /// </summary>
    public string? ErrorCode { get; } = errorCode;

    private static string BuildMessage(
        AdyenOperation operation,
        AdyenFailureKind kind,
        HttpStatusCode? httpStatus,
        string? errorCode)
        => $"Adyen {operation} failed: {kind}"
           + (httpStatus is { } status ? $", HTTP {(int)status}" : string.Empty)
           + (string.IsNullOrEmpty(errorCode) ? string.Empty : $", error code {errorCode}")
           + ".";
}
