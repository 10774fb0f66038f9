/*
 * Wraps the register driver service in async methods for the UI. Each operation runs on a
 * thread-pool task, and a one-slot semaphore allows only one driver call at a time. Most
 * operations end by reading a fresh snapshot, so the caller gets current state even when a step
 * failed. Connecting saves the connection mode to settings, and opening or closing a shift first
 * registers the cashier with the stored operator INN.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EvvoDex.Models;

namespace EvvoDex.Services;

/// <summary>
/// Асинхронный фасад над AtolFptr10Service для главного окна: каждый вызов идёт в фоне, по одному
/// за раз, и возвращает свежий снимок ККТ.
/// </summary>
public sealed class KktFacade : IDisposable
{
    /// <summary>
    /// A single permit: RunAsync and Disconnect both wait on it, so driver calls never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AtolFptr10Service Service { get; } = new();

    public Task<KktSnapshot> ConnectAsync(Action<string> log) => RunAsync(() =>
    {
        log?.Invoke("Подключение по USB/COM...");
        // On failure the returned snapshot carries only a status text with the driver's error, and
        // nothing is saved.
        if (!Service.ConnectUsb(log)) return Failed("Не удалось подключиться по USB/COM");
        SaveConnection("USB", null, 0, log);
        return Service.ReadSnapshot(log);
    });

    public Task<KktSnapshot> ConnectByIpAsync(Action<string> log, string ip, int port) => RunAsync(() =>
    {
        log?.Invoke($"Подключение по IP {ip}:{port}...");
        if (!Service.ConnectTcp(log, ip, port)) return Failed($"Не удалось подключиться к {ip}:{port}");
        SaveConnection("IP", ip, port, log);
        return Service.ReadSnapshot(log);
    });

    /// <summary>
    /// Synchronous: it blocks the calling thread until any running operation releases the
    /// semaphore.
    /// </summary>
    public KktSnapshot Disconnect(Action<string> log)
    {
        _gate.Wait();
        try
        {
            Service.Close();
            log?.Invoke("ККМ отключена.");
            return new KktSnapshot { StatusText = "Не подключено" };
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<KktSnapshot> RefreshShiftAsync(Action<string> log) => RunAsync(() => Service.ReadSnapshot(log));

    public Task<KktSnapshot> OpenShiftIfClosedAsync(Action<string> log) => RunAsync(() =>
    {
        var before = Service.ReadSnapshot(log);
        // Opens only when the snapshot is connected and the shift text is exactly "ЗАКРЫТА". Any
        // other state is logged as already open.
        if (before.IsConnected && before.ShiftText == "ЗАКРЫТА")
        {
            // If cashier registration fails, opening is skipped, but a fresh snapshot is still
            // returned.
            if (Login(log)) Service.OpenShift(log);
        }
        else
        {
            log?.Invoke("Смена уже открыта — открытие не требуется.");
        }
        return Service.ReadSnapshot(log);
    });

    /// <summary>Z-отчёт; printZeroSums — флаг печати нулевых сумм в этом отчёте.</summary>
    public Task<KktSnapshot> CloseShiftAndRefreshAsync(Action<string> log, bool printZeroSums) => RunAsync(() =>
    {
        // Closing is skipped when cashier registration fails.
        if (Login(log)) Service.CloseShift(printZeroSums, log);
        return Service.ReadSnapshot(log);
    });

    public Task<bool> PrintLastDocumentCopyAsync(Action<string> log) => RunAsync(() => Service.PrintLastDocumentCopy(log));

    public Task<bool> PrintCorrectionReceiptAsync(CorrectionReceiptRequest request, Action<string> log)
        => RunAsync(() => Service.PrintCorrectionReceipt(request, log));

    /// <summary>Регистрация кассира: ИНН оператора из InnRuntimeStore (тег 1203).</summary>
    private bool Login(Action<string> log)
        => Service.OperatorLogin("Системный администратор", InnRuntimeStore.GetCurrentInn(), log);

    private KktSnapshot Failed(string reason)
    {
        // The override message, when present, replaces the formatted error code and text.
        var why = Service.LastErrorOverride ?? Utils.LibFptrErrors.Format(Service.LastErrorCode, Service.LastErrorText);
        return new KktSnapshot { StatusText = reason + ": " + why };
    }

    private static void SaveConnection(string mode, string? ip, int port, Action<string> log)
    {
        try
        {
            var store = new AppSettingsStore("EvvoDex");
            var settings = store.Load();
            settings.LastConnectionMode = mode;
            // USB mode leaves any previously saved IP address and port in place.
            if (ip != null)
            {
                settings.LastIpAddress = ip;
                settings.LastIpPort = port;
            }
            store.Save(settings);
        }
        catch (Exception ex)
        {
            log?.Invoke("SaveConnection EX: " + ex.Message);
        }
    }

    /// <summary>Работа с драйвером в фоне, под тем же замком, что и остальные вызовы фасада.</summary>
    public async Task<T> RunAsync<T>(Func<T> action)
    {
        // Waits asynchronously, then runs the action on the thread pool so the caller's thread
        // stays free.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(action).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => Service.Dispose();
}
