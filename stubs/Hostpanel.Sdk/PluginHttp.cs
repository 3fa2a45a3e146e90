// A stand-in for HostPanel's plugin SDK, not the SDK itself: only what the plugin calls.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>How a plugin's HTTP call failed.</summary>
public enum PluginHttpFault { UnreadableAnswer, RedirectedAway, ConnectionFailed, Timeout }

public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The HTTP call failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>
/// Sends a plugin's requests with a time limit, timed on the given clock, and turns what goes wrong
/// into a <see cref="PluginHttpException"/>. The caller's own cancellation stays an
/// <see cref="OperationCanceledException"/>.
/// </summary>
public sealed class PluginHttp(TimeProvider clock)
{
    public Task<HttpResponseMessage> SendAsync(HttpClient http, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
        => TimedAsync(token => http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token), timeout, ct);

    /// <summary>Refuses an answer whose final request went to another host than <paramref name="expected"/>.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri expected)
    {
        if (!string.Equals(response.RequestMessage?.RequestUri?.Host, expected.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.RedirectedAway);
        }
    }

    /// <summary>The whole body, refused as unreadable once it passes <paramref name="maxBytes"/>.</summary>
    public Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
        => TimedAsync(async token =>
        {
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var body = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(chunk, token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.UnreadableAnswer);
                }
                body.Write(chunk, 0, read);
            }
            return body.ToArray();
        }, timeout, ct);

    private async Task<T> TimedAsync<T>(Func<CancellationToken, Task<T>> call, TimeSpan timeout, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(timeout, clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await call(linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.ConnectionFailed, ex);
        }
    }
}
