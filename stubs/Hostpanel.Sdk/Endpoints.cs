// A stand-in for HostPanel's plugin SDK, not the SDK itself: only what the plugin calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plugin that answers HTTP calls the host routes to it.</summary>
public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>One call the host routes to the plugin.</summary>
public sealed record PluginCall(PluginArea Area, PluginRouteMethod Method, string Route, ReadOnlyMemory<byte> Body);

/// <summary>The plugin's answer, kept as given so the host can write it out.</summary>
public sealed record PluginReply(int Status, byte[] Body, string? ContentType, string? Code = null, string? Detail = null)
{
    /// <summary>An error answer named by a code, with an optional detail.</summary>
    public static PluginReply Problem(int status, string code, string? detail) => new(status, [], null, code, detail);

    /// <summary>An answer with the plugin's own body.</summary>
    public static PluginReply Raw(int status, byte[] body, string contentType) => new(status, body, contentType);
}
