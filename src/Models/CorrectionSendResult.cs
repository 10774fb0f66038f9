/*
 * The outcome of sending one correction has two values. The helpers turn it into the text for the
 * result column and into the token for the pending file. A blank message falls back to "Пробит" or
 * "Ошибка".
 */
namespace EvvoDex.Models;

public enum CorrectionSendResult
{
    Ok,
    Error
}

public static class CorrectionSendResultExtensions
{
    public static bool IsSuccess(this CorrectionSendResult result) => result == CorrectionSendResult.Ok;

    /// <summary>Текст для колонки «Результат».</summary>
    public static string ToDisplay(this CorrectionSendResult result, string message) => result == CorrectionSendResult.Ok
        ? (string.IsNullOrWhiteSpace(message) ? "✅ Пробит" : "✅ " + message)
        : "❌ " + (string.IsNullOrWhiteSpace(message) ? "Ошибка" : message);

    /// <summary>Метка результата в pending-файле.</summary>
    public static string ToToken(this CorrectionSendResult result) => result == CorrectionSendResult.Ok ? "OK" : "ERROR";
}
