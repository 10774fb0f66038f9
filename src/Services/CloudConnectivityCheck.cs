/*
 * Checks whether the Google Sheets API host accepts a TCP connection within a time limit; no
 * request is sent. The host and port come from the API base URL. ProbeAsync never throws for a
 * failed connect. It returns a Result with a short reason and a detail line, and ToString shows
 * "доступно" or the reason and the detail.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoDex.Services;

/// <summary>Быстрая проверка, что сервер Google Sheets API доступен по TCP.</summary>
public static class CloudConnectivityCheck
{
    public sealed class Result
    {
        public bool Reachable { get; init; }
        public string Reason { get; init; } = "";
        public string Detail { get; init; } = "";

        public override string ToString() => Reachable ? "доступно" : $"{Reason}: {Detail}";
    }

    public static async Task<Result> ProbeAsync(int timeoutMs)
    {
        var uri = new Uri(GoogleSheetsKktLogService.ApiBaseUrl);
        // The token limits only the connect. When the time runs out, ConnectAsync throws
        // OperationCanceledException, which is reported as "Таймаут".
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(uri.Host, uri.Port, cts.Token).ConfigureAwait(false);
            return new Result { Reachable = true, Reason = "OK", Detail = $"{uri.Host}:{uri.Port}" };
        }
        catch (OperationCanceledException)
        {
            return new Result { Reason = "Таймаут", Detail = $"{uri.Host}:{uri.Port} не ответил за {timeoutMs} мс" };
        }
        catch (Exception ex)
        {
            return new Result { Reason = "Нет соединения", Detail = $"{uri.Host}:{uri.Port} — {ex.Message}" };
        }
    }
}
