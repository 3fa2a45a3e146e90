using System;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>Reading and naming the mode the operator chose, and the one that has not been chosen.</summary>
internal static class AdyenModes
{
    // Test is the default because a fresh installation must not be able to move money.

    /// <summary>The stored value for test mode. Must match the setting's Value on the descriptor.</summary>
    private const string TestName = "test";

    /// <summary>The stored value for live mode. Must match the setting's Value on the descriptor.</summary>
    private const string LiveName = "live";

    /// <summary>The mode a recognised setting value names, test mode when unset, or <c>null</c> when it
    /// names neither.</summary>
    public static AdyenMode? Read(string? setting)
        => setting switch
        {
            null => AdyenMode.Test,
            TestName => AdyenMode.Test,
            LiveName => AdyenMode.Live,
            _ => null,
        };

    /// <summary>The stored value that describes a mode. This is the single place that vocabulary lives.</summary>
    public static string NameOf(AdyenMode mode)
        => mode switch
        {
            AdyenMode.Test => TestName,
            AdyenMode.Live => LiveName,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown Adyen mode."),
        };

    /// <summary>The mode other than this one.</summary>
    public static AdyenMode Opposite(AdyenMode mode)
        => mode switch
        {
            AdyenMode.Test => AdyenMode.Live,
            AdyenMode.Live => AdyenMode.Test,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown Adyen mode."),
        };
}
