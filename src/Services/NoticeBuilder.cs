/*
 * Maps each block reason to one UiNotice as a lazily evaluated sequence that reruns on every
 * enumeration. OrderBy is stable, so reasons keep their input order within the Blocking and
 * non-Blocking groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvvoDex.Models;

namespace EvvoDex.Services;

/// <summary>Уведомления главного окна: одно на причину, блокирующие первыми.</summary>
public sealed class NoticeBuilder
{
    private readonly string _fnShopUrl;

    public NoticeBuilder(string fnShopUrl)
    {
        _fnShopUrl = fnShopUrl;
    }

    public IEnumerable<UiNotice> Build(KktHealth health)
        => health.BlockReasons
            .OrderBy(r => r.Severity == BlockSeverity.Blocking ? 0 : 1)
            .Select(r => new UiNotice
            {
                Severity = r.Severity,
                Text = r.Text,
                Action = r.Action,
                // Причина, которая требует замены ФН, ведёт в магазин ФН.
                LinkUrl = IsFnReplacement(r) ? _fnShopUrl : null
            });

    /// <summary>
    /// Both checks run on text and action joined: “замен” in any case and “ФН” in exact case, so
    /// "Замените ФН" qualifies and "замените фн" does not.
    /// </summary>
    private static bool IsFnReplacement(BlockReason r)
        => (r.Text + " " + r.Action).Contains("замен", StringComparison.OrdinalIgnoreCase)
           && (r.Text + " " + r.Action).Contains("ФН", StringComparison.Ordinal);
}
