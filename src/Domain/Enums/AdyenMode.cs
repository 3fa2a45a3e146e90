namespace Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

/// <summary>Which Adyen account the plugin talks to.</summary>
internal enum AdyenMode
{
    /// <summary>
    /// The webhook refuses a notification whose live flag disagrees with the mode.
    /// </summary>
    Test = 1,
    Live = 2,
}
