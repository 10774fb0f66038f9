/*
 * Builds one KktHealth from a register snapshot and the last driver error. KktBlockReasons derives
 * the reasons and then judges blocking from the same snapshot and reasons, while the subscription
 * flag passes through unchanged.
 */
using System.Collections.Generic;
using EvvoDex.Models;
using EvvoDex.Utils;

namespace EvvoDex.Services;

/// <summary>Состояние ККТ для карточки блокировок и уведомлений.</summary>
public sealed class KktHealth
{
    /// <summary>
    /// Empty by default, never null.
    /// </summary>
    public List<BlockReason> BlockReasons { get; init; } = new();
    public bool IsBlocked { get; init; }
    public bool HasCorrectionsSubscription { get; init; }
}

public sealed class KktHealthService
{
    public KktHealth ReadHealth(KktSnapshot snap, bool hasCorrectionsSubscription, int lastErrorCode, string? lastErrorText)
    {
        var reasons = KktBlockReasons.Analyze(snap, lastErrorCode, lastErrorText);
        return new KktHealth
        {
            BlockReasons = reasons,
            IsBlocked = KktBlockReasons.IsBlocked(snap, reasons),
            HasCorrectionsSubscription = hasCorrectionsSubscription
        };
    }
}
