// A stand-in for HostPanel's plugin SDK, not the SDK itself: only what the plugin calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a payment plugin: it reads the plugin's own settings.</summary>
public abstract class PaymentGatewayBase
{
    private readonly IConfigurationSection _settings;

    /// <summary>The settings of a plugin live in the configuration section <c>Plugins:{pluginId}</c>.</summary>
    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _settings = configuration.GetSection($"Plugins:{pluginId}");
    }

    /// <summary>The plugin's setting under <paramref name="key"/>, or null when it is not set.</summary>
    protected string? GetConfig(string key) => _settings[key];
}
