/*
 * Tests the store that maps order references to PSP references: its record outcomes, retention
 * pruning, size limit, and the webhook's reply when the host store refuses a write. Each store
 * instance is built over the harness's store and clock, so entries persist between instances.
 */
using Renrelia.Hostpanel.Plugins.Adyen.Application;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Adyen.Tests;

public sealed class ReferenceStoreTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly Harness _plugin = new();

    /// <summary>
    /// A new store is built on each access, so every assertion also shows that entries live in the
    /// shared host store, not in the store object.
    /// </summary>
    private AdyenPaymentReferenceStore References => new(_plugin.Store, _plugin.Clock);

    [Fact]
    public async Task Aged_entries_are_removed_at_most_fifty_a_recording()
    {
        for (var order = 0; order < 60; order++)
        {
            await References.RecordAsync($"hostpanel-{order}", $"PSP{order}", None);
        }
        // Advancing by exactly Retention ages all sixty earlier entries at once.
        _plugin.Clock.Advance(AdyenPaymentReferenceStore.Retention);

        // This recording prunes only fifty aged entries, hostpanel-0 through hostpanel-49, and
        // leaves ten behind.
        await References.RecordAsync("hostpanel-new", "PSPNEW", None);

        Assert.Null(await References.FindAsync("hostpanel-49", None));
        Assert.Equal("PSP50", await References.FindAsync("hostpanel-50", None));
        // The next recording removes the remaining ten. hostpanel-new was written after the clock
        // moved, so it is kept.
        await References.RecordAsync("hostpanel-newer", "PSPNEWER", None);
        Assert.Null(await References.FindAsync("hostpanel-59", None));
        Assert.Equal("PSPNEW", await References.FindAsync("hostpanel-new", None));
    }

    [Fact]
    public async Task The_store_is_full_at_its_limit_but_a_listed_entry_still_answers()
    {
        for (var order = 0; order < AdyenPaymentReferenceStore.MaxRecorded; order++)
        {
            Assert.Equal(AdyenRecordOutcome.Recorded, await References.RecordAsync($"hostpanel-{order}", $"PSP{order}", None));
        }

        // One entry past the limit is refused as StoreFull and nothing is written.
        Assert.Equal(AdyenRecordOutcome.StoreFull, await References.RecordAsync("hostpanel-full", "PSPFULL", None));
        Assert.Null(await References.FindAsync("hostpanel-full", None));
        // A full store still reports an exact repeat as AlreadyRecorded, so duplicates are matched
        // before the limit is checked.
        Assert.Equal(AdyenRecordOutcome.AlreadyRecorded, await References.RecordAsync("hostpanel-0", "PSP0", None));
    }

    [Fact]
    public async Task A_repeated_reference_is_already_recorded_and_a_second_one_conflicts_and_keeps_the_first()
    {
        Assert.Equal(AdyenRecordOutcome.Recorded, await References.RecordAsync("hostpanel-1", "PSPA", None));
        Assert.Equal(AdyenRecordOutcome.AlreadyRecorded, await References.RecordAsync("hostpanel-1", "PSPA", None));
        // A different PSP reference for the same order reference is a conflict, and the stored
        // value is not overwritten.
        Assert.Equal(AdyenRecordOutcome.Conflict, await References.RecordAsync("hostpanel-1", "PSPB", None));
        Assert.Equal("PSPA", await References.FindAsync("hostpanel-1", None));
    }

    [Fact]
    public async Task The_host_store_refusing_for_quota_is_answered_503_by_the_webhook()
    {
        // Room for the index alone, so the entry itself is refused.
        var plugin = new Harness(null, 1);
        var session = await plugin.CreateAsync();
        var notification = plugin.Adyen.Pay(session.GatewayOrderId, Harness.HmacKey);

        var reply = await plugin.Gateway.HandleAsync(Harness.Webhook(notification), None);

        Assert.Equal(503, reply.Status);
    }
}
