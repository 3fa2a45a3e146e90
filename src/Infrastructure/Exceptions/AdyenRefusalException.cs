using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Exceptions;

/// <summary>
/// A refusal the plugin made on its own rather than one Adyen answered with. The message is where a
/// reader of the host's log learns which guard refused and what setting to change. It is an
/// <see cref="InvalidOperationException"/>, not an <see cref="AdyenApiException"/>.
/// </summary>
internal sealed class AdyenRefusalException(AdyenFailureKind kind, string message) : InvalidOperationException(message)
{
    /// <summary>The guard that refused. <seealso cref="AdyenFailureKind"/></summary>
    public AdyenFailureKind Kind { get; } = kind;
}
