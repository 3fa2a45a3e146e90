using System.Globalization;
using System.Security.Cryptography;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Adyen.Domain;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Adyen.Application;

/// <summary>
/// Keeps the PSP reference that an Adyen authorisation notification reports against its
/// merchant reference, for the host reads the reference back while settling the payment,
/// after the notification.
/// </summary>
internal sealed class AdyenPaymentReferenceStore
{
    /// <summary>How long an entry is kept.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(120);

    /// <summary>At the most this many entries; beyond it an authorisation is left unrecorded.</summary>
    public const int MaxRecorded = 900;

    /// <summary>At the most this many aged entries are removed by one recording.</summary>
    public const int MaxRemovalsPerRecording = 50;

    /// <summary>
    /// The index holds one line per entry, "digest;unix-seconds", with lines joined by '\n', for
    /// example "&lt;digest&gt;;3600".
    /// </summary>
    private const string IndexKey = "adyen:psp-index";
    private const char FieldSeparator = ';';
    private const char LineSeparator = '\n';

    // One recording at a time, for each one reads, trims and rewrites the index.
    // Left to overlap, the recording that started first could write its index over the one that
    // started second and give up an entry the second recorded, or remove what it had not read yet.
    private static readonly SemaphoreSlim Writer = new(1, 1);

    private readonly IPluginStore _store;
    private readonly TimeProvider _clock;

    public AdyenPaymentReferenceStore(IPluginStore store, TimeProvider clock)
    {
        _store = store;
        _clock = clock;
    }

    /// <summary>
    /// Keeps the PSP reference for a merchant reference if there is room for it.
    /// Entries a retention ago are removed, but at the most
    /// <see cref="MaxRemovalsPerRecording"/> at a time.
    /// At <see cref="MaxRecorded"/> entries the reference is not kept at all.
    /// </summary>
    public async Task<AdyenRecordOutcome> RecordAsync(
        string merchantReference, string paymentReference, CancellationToken ct)
    {
        // The wait is outside the try, so a cancelled wait never releases a slot it did not take.
        await Writer.WaitAsync(ct);
        try
        {
            // Awaited inside the try, so a quota failure thrown asynchronously is still caught and
            // the slot is released only once the recording has finished.
            return await RecordExclusivelyAsync(merchantReference, paymentReference, ct);
        }
        catch (PluginStoreQuotaException)
        {
            // A full store is reported as such rather than as a failure.
            return AdyenRecordOutcome.StoreFull;
        }
        finally
        {
            Writer.Release();
        }
    }

    /// <summary>Returns the recorded PSP reference for a merchant reference, or null.</summary>
    public Task<string?> FindAsync(string merchantReference, CancellationToken ct)
        => _store.GetAsync(AdyenPaymentReferences.KeyFor(merchantReference), ct);

    private async Task<AdyenRecordOutcome> RecordExclusivelyAsync(
        string merchantReference, string paymentReference, CancellationToken ct)
    {
        // Whole Unix seconds. The same value dates a new entry and any index line without a
        // readable time.
        long now = _clock.GetUtcNow().ToUnixTimeSeconds();
        string digest = AdyenPaymentReferences.DigestOf(merchantReference);
        string key = AdyenPaymentReferences.KeyOfDigest(digest);

        // The index is read once, before the aged entries are removed, for the removals rewrite
        // it and must leave what was read here and nothing else behind.
        string beforeRemovals = await _store.GetAsync(IndexKey, ct) ?? string.Empty;
        List<(string Digest, long At)> kept = await RemoveAgedEntriesAsync(
            Parse(beforeRemovals, now), now, ct);

        // Read after the removals. If this payment's own entry had aged out, it is gone, and the
        // reference is recorded afresh.
        string? earlier = await _store.GetAsync(key, ct);
        // An entry already listed takes no new room, so Decide records it even at MaxRecorded.
        bool listed = kept.Exists(entry => entry.Digest == digest);
        AdyenRecordOutcome outcome = Decide(earlier, paymentReference, listed, kept.Count);

        // Only a full store leaves the index without an entry for this payment.
        if (outcome != AdyenRecordOutcome.StoreFull && !listed)
        {
            kept.Add((digest, now));
        }

        // The index is written before the entry, so no entry is stored without being listed for
        // later removal. AlreadyRecorded and Conflict still write it, which re-lists an entry
        // whose index line was lost.
        await WriteIndexAsync(beforeRemovals, kept, ct);
        if (outcome == AdyenRecordOutcome.Recorded)
        {
            await WriteEntryAsync(key, paymentReference, ct);
        }

        return outcome;
    }

    /// <summary>
    /// An existing entry wins over room: the same reference gives AlreadyRecorded and a different
    /// one gives Conflict. Otherwise 899 listed entries still record and 900 give StoreFull.
    /// </summary>
    private static AdyenRecordOutcome Decide(
        string? earlier, string paymentReference, bool listed, int listedCount)
    {
        if (earlier is not null)
        {
            return string.Equals(earlier, paymentReference, StringComparison.Ordinal)
                ? AdyenRecordOutcome.AlreadyRecorded
                : AdyenRecordOutcome.Conflict;
        }

        return listed || listedCount < MaxRecorded ? AdyenRecordOutcome.Recorded : AdyenRecordOutcome.StoreFull;
    }

    // At the most MaxRemovalsPerRecording entries are removed, so one recording stays bounded.
    private async Task<List<(string Digest, long At)>> RemoveAgedEntriesAsync(
        List<(string Digest, long At)> entries, long now, CancellationToken ct)
    {
        List<(string, long)> kept = new();
        int removed = 0;
        foreach ((string digest, long at) in entries)
        {
            // Retention is 10,368,000 seconds, and an entry exactly that old is removed. Aged
            // entries beyond the 50th stay listed and are tried by the next recording.
            if (removed < MaxRemovalsPerRecording && now - at >= (long)Retention.TotalSeconds)
            {
                await _store.RemoveAsync(AdyenPaymentReferences.KeyOfDigest(digest), ct);
                removed++;
            }
            else
            {
                kept.Add((digest, at));
            }
        }

        return kept;
    }

    // Keeps the PSP reference the first authorisation named against one payment, so a retried
    // authorisation naming a second PSP reference does not write it over the first.
    private async Task WriteEntryAsync(string key, string paymentReference, CancellationToken ct)
    {
        // SetIfAbsent keeps a value some other writer stored first. The plain set relies on Decide
        // having found no earlier value under the lock.
        if (_store is IPluginStoreAdvanced advanced)
        {
            await advanced.SetIfAbsentAsync(key, paymentReference, ct: ct);
        }
        else
        {
            await _store.SetAsync(key, paymentReference, ct);
        }
    }

    private async Task WriteIndexAsync(
        string before, List<(string Digest, long At)> entries, CancellationToken ct)
    {
        string after = Serialize(entries);
        // An unchanged index is not rewritten. Parsing drops bad lines and joins duplicates, so a
        // messy index is rewritten even when nothing else changed.
        if (!string.Equals(before, after, StringComparison.Ordinal))
        {
            await _store.SetAsync(IndexKey, after, ct);
        }
    }

    private static string Format((string Digest, long At) entry)
        => entry.Digest + FieldSeparator + entry.At.ToString(CultureInfo.InvariantCulture);

    private static string Serialize(List<(string Digest, long At)> entries)
        => string.Join(LineSeparator, entries.Select(Format));

    /// <summary>
    /// Lines whose first field fails IsDigest are dropped. A missing or unreadable time dates the
    /// line now, which restarts its retention.
    /// </summary>
    private static List<(string Digest, long At)> Parse(string text, long now)
    {
        List<(string Digest, long At)> entries = new();
        // Joins duplicate digests, so the first occurrence keeps the entry and the earliest time.
        Dictionary<string, int> seen = new();
        foreach (string line in text.Split(LineSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // A line with more than two fields fails the length check and is dated now.
            string[] parts = line.Split(FieldSeparator);
            if (!AdyenPaymentReferences.IsDigest(parts[0]))
            {
                continue;
            }

            long at = now;
            // NumberStyles.None takes no sign and no whitespace, so "-5" or " 5" count as
            // unreadable.
            if (!(parts.Length == 2 && long.TryParse(
                parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out at)))
            {
                at = now; // an entry without a readable time is dated now
            }

            if (seen.TryGetValue(parts[0], out int index))
            {
                // For example, "d;100" followed by "d;50" leaves one entry (d, 50).
                entries[index] = (parts[0], Math.Min(entries[index].At, at));
            }
            else
            {
                seen[parts[0]] = entries.Count;
                entries.Add((parts[0], at));
            }
        }

        return entries;
    }
}
