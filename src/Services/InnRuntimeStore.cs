/*
 * Keeps the operator INN in memory for the process. It is loaded from saved settings on the first
 * read and written through to settings on every change. Both paths use one lock. After SetAndSave
 * the settings are not read again, and an INN that normalises to empty is held as null.
 */
using System;
using System.Linq;

namespace EvvoDex.Services;

/// <summary>
/// ИНН оператора (кассира) на время работы программы; сохраняется в настройках.
/// KktFacade передаёт его в регистрацию кассира (тег 1203) перед открытием и закрытием смены.
/// </summary>
public static class InnRuntimeStore
{
    private static readonly object Sync = new();
    private static string? _inn;
    private static bool _loaded;

    public static string? GetCurrentInn()
    {
        lock (Sync)
        {
            if (!_loaded)
            {
                _loaded = true;
                // Loads only once. A missing value, or one with no digits, leaves null.
                var saved = NormalizeInn(new AppSettingsStore("EvvoDex").Load().OperatorInn);
                _inn = saved.Length > 0 ? saved : null;
            }
            return _inn;
        }
    }

    /// <summary>Оставляет только цифры.</summary>
    public static string NormalizeInn(string? inn) => new((inn ?? "").Where(char.IsAsciiDigit).ToArray());

    public static void SetAndSave(string inn, Action<string> log)
    {
        var normalized = NormalizeInn(inn);
        lock (Sync)
        {
            // Memory is updated even if the settings save below fails, and the failure is only
            // logged.
            _inn = normalized.Length > 0 ? normalized : null;
            _loaded = true;
        }
        try
        {
            var store = new AppSettingsStore("EvvoDex");
            var settings = store.Load();
            settings.OperatorInn = normalized;
            store.Save(settings);
            log?.Invoke(normalized.Length > 0 ? "ИНН оператора сохранён: " + normalized : "ИНН оператора очищен.");
        }
        catch (Exception ex)
        {
            log?.Invoke("InnRuntimeStore.SetAndSave EX: " + ex.Message);
        }
    }
}
