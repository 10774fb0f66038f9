/*
 * Each method reads the current value first and returns early when nothing needs changing, then
 * writes, and counts a write as done only when the reread equals the wanted value. Null reads and
 * false writes from AtolFptr10Service become NotSupported or Failed; the measurement-unit flag
 * goes through the driver's settings instead of the register's.
 */
using System;
using System.Linq;
using Atol.Drivers10.Fptr;
using EvvoDex.Services;

namespace EvvoDex.Utils;

/// <summary>Настройки ККТ и драйвера, которые программа выставляет сама; каждая запись проверяется чтением.</summary>
public static class KktChecks
{
    /// <summary>Настройка ККТ «печать нулевых сумм в Z-отчёте» (1 — печатать).</summary>
    public const int ZeroSumsSettingId = 1;
    /// <summary>Настройки ККТ со строками клише; код пишется в последнюю строку.</summary>
    public const int ClicheFirstSettingId = 11;
    public const int ClicheLineCount = 4;

    public enum ZeroSumsDisableResult { Disabled, AlreadyDisabled, NotSupported, Failed }

    public enum ToiletCodeWriteResult { Written, Effective, NotSupported, Failed }

    public static ZeroSumsDisableResult TryDisableZeroSumsPrinting(AtolFptr10Service service, Action<string> log)
    {
        // A closed connection gives NotSupported here, while the cliche writer reports the same
        // case as Failed with a prompt to connect.
        if (!service.IsOpened) return ZeroSumsDisableResult.NotSupported;
        var current = service.ReadDeviceSetting(ZeroSumsSettingId, log);
        // Null means the register has no such setting, so nothing is written.
        if (current == null) return ZeroSumsDisableResult.NotSupported;
        // Values are trimmed before comparing, so " 0" or "0\n" count as already disabled.
        if (current.Trim() == "0") return ZeroSumsDisableResult.AlreadyDisabled;
        if (!service.WriteDeviceSetting(ZeroSumsSettingId, "0", log)) return ZeroSumsDisableResult.Failed;
        return service.ReadDeviceSetting(ZeroSumsSettingId, log)?.Trim() == "0"
            ? ZeroSumsDisableResult.Disabled
            : ZeroSumsDisableResult.Failed;
    }

    /// <summary>Единица измерения (тег 2108) подставляется драйвером автоматически.</summary>
    public static bool TryEnableAutoMeasurementUnitInDriver(AtolFptr10Service service, Action<string> log)
    {
        if (service.GetDriverSetting(Constants.LIBFPTR_SETTING_AUTO_MEASUREMENT_UNIT) == "1") return true;
        service.SetDriverSetting(Constants.LIBFPTR_SETTING_AUTO_MEASUREMENT_UNIT, "1");
        var enabled = service.GetDriverSetting(Constants.LIBFPTR_SETTING_AUTO_MEASUREMENT_UNIT) == "1";
        log?.Invoke(enabled ? "Тег 2108: включён в драйвере." : "Тег 2108: драйвер не принял настройку.");
        return enabled;
    }

    /// <summary>Пишет код в клише; terminator («#», "\n" или "") передаётся драйверу как конец строки.</summary>
    public static (ToiletCodeWriteResult State, string Detail) TryWriteToiletCodeToCliche(
        AtolFptr10Service service, string code, string terminator, Action<string> log)
    {
        if (!service.IsOpened)
            return (ToiletCodeWriteResult.Failed, "ККМ не подключена — подключитесь и повторите.");

        var lines = Enumerable.Range(ClicheFirstSettingId, ClicheLineCount)
            .Select(id => service.ReadDeviceSetting(id, log)).ToList();
        // One unreadable line of the four is enough to treat the cliche as not writable.
        if (lines.Any(l => l == null))
            return (ToiletCodeWriteResult.NotSupported, "Эта ККМ не даёт записать клише из программы.");
        // A match in any of the four lines, not only the last, counts as already in effect.
        if (lines.Any(l => l!.Trim() == code))
            return (ToiletCodeWriteResult.Effective, $"Код «{code}» уже стоит в клише — менять ничего не нужно.");

        // With first id 11 and four lines this gives 11 + 4 − 1 = 14, so only the last line is
        // overwritten.
        var lastLine = ClicheFirstSettingId + ClicheLineCount - 1;
        if (!service.WriteDeviceSetting(lastLine, code + terminator, log))
            return (ToiletCodeWriteResult.Failed, "ККМ не приняла запись клише: " + LibFptrErrors.Format(service.LastErrorCode, service.LastErrorText));
        // The reread is trimmed but the terminator is not stripped, so it matches only when the
        // register stores the code without a "#" or with only whitespace such as "\n" after it.
        return service.ReadDeviceSetting(lastLine, log)?.Trim() == code
            ? (ToiletCodeWriteResult.Written, $"Код «{code}» записан в клише ККМ.")
            : (ToiletCodeWriteResult.Failed, "ККМ не подтвердила запись: в клише другое значение.");
    }
}
