// A stand-in for HostPanel's plugin SDK, not the SDK itself: only what the plugin calls.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum GatewayPaymentState { Pending, Paid, Failed }

public enum PaymentCancelOutcome { Voided, AlreadyResolved }

public enum PluginHealth { Healthy, Degraded, Unhealthy }

public enum PluginArea { Frontend, Admin }

public enum PluginRouteMethod { Get, Post }
