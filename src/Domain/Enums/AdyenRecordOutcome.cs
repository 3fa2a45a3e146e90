namespace Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

/// <summary>What happened when a PSP reference was recorded against a merchant reference.</summary>
internal enum AdyenRecordOutcome
{
    /// <summary>The reference was recorded for the first time.</summary>
    Recorded = 1,

    /// <summary>The same reference was already recorded; nothing changed.</summary>
    AlreadyRecorded = 2,

    /// <summary>
    /// Another payment reference is already recorded against the same merchant reference
    /// and is kept.
    /// </summary>
    Conflict = 3,

    /// <summary>The reference was not kept because the store is full.</summary>
    StoreFull = 4,
}
