/*
 * Holds one reading of the register's state as plain properties, grouped by area: device and
 * registration, shift, fiscal drive, exchange with the OFD and the marking system, printer, clock
 * and power, and program binding. The driver wrapper fills it in one pass. Nullable fields stay
 * null when their query failed, so a consumer must tell "not read" apart from false or zero. Only
 * the FFD helpers compute anything, and they do it from the text in FfdNumber.
 */
using System;
using System.Collections.Generic;

namespace EvvoDex.Models;

/// <summary>
/// Снимок состояния ККТ, прочитанный из драйвера. Флаги — tri-state: null = не прочитано.
/// </summary>
public sealed class KktSnapshot
{
    /// <summary>
    /// Set to true only after the basic status query succeeds. When it is false, almost every other
    /// field keeps its default.
    /// </summary>
    public bool IsConnected { get; set; }
    public string? StatusText { get; set; }
    public string? ComPort { get; set; }
    public string? Baud { get; set; }
    public string? OperatorInfoText { get; set; }

    // Устройство и регистрация
    public string? ModelName { get; set; }
    public string? SerialNumber { get; set; }
    /// <summary>
    /// The registration fields hold raw FN tag values as text. A field is null when its tag could
    /// not be read.
    /// </summary>
    public string? KktRegNumber { get; set; }
    public string? Inn { get; set; }
    public string? OrgName { get; set; }
    public string? TaxSystems { get; set; }
    public string? FfdNumber { get; set; }
    public string? FfdKkt { get; set; }
    public string? FfdFn { get; set; }
    public string? OfdInn { get; set; }
    public string? OfdName { get; set; }
    public string? RetailAddress { get; set; }
    public string? PlaceOfSettlement { get; set; }
    public string? MarkingEnabled { get; set; }
    public string? ExciseEnabled { get; set; }
    public bool? KktFiscal { get; set; }

    // Смена
    public string? ShiftText { get; set; }
    public string? Shift24hText { get; set; }
    public int? ShiftNumber { get; set; }
    /// <summary>
    /// Filled only when the shift is not closed.
    /// </summary>
    public DateTime? ShiftOpenedAt { get; set; }
    /// <summary>
    /// This flag is not nullable, so false means either "not expired" or "status not read".
    /// </summary>
    public bool IsShiftExpired24h { get; set; }
    public bool? CanOpenShift { get; set; }

    // ФН
    public string? FnNumber { get; set; }
    public FnLifeState? FnState { get; set; }
    /// <summary>
    /// Raw bit mask. The FnNeedReplacement, FnResourceExhausted, FnMemoryOverflow, FnOfdTimeout and
    /// FnCriticalError flags are decoded from it.
    /// </summary>
    public int? FnFlags { get; set; }
    public DateTime? FnValidTo { get; set; }
    public int? FnDaysLeft { get; set; }
    public bool? FnPresent { get; set; }
    public bool? FnFiscal { get; set; }
    public bool? FnInvalid { get; set; }
    public bool? FnCriticalError { get; set; }
    public bool? FnMemoryOverflow { get; set; }
    public bool? FnNeedReplacement { get; set; }
    public bool? FnResourceExhausted { get; set; }
    public bool? FnOfdTimeout { get; set; }
    public int? FnDocumentsResource { get; set; }
    public int? FnRegistrationsRemain { get; set; }
    public int? FnErrorCode { get; set; }
    public string? FnErrorText { get; set; }

    // Обмен с ОФД
    public bool? OfdHasUnsent { get; set; }
    public int? OfdUnsentDocumentsCount { get; set; }
    /// <summary>
    /// The number and time of the first unsent document are read only when the unsent count is
    /// above zero; otherwise they stay null.
    /// </summary>
    public int? OfdFirstUnsentDocumentNumber { get; set; }
    public DateTime? OfdFirstUnsentDateTime { get; set; }
    public DateTime? OfdLastSuccessfulConnection { get; set; }
    public int? OfdErrorCode { get; set; }
    public string? OfdErrorText { get; set; }
    public int? OfdNetworkErrorCode { get; set; }
    public string? OfdNetworkErrorText { get; set; }

    // Маркировка / ИСМ
    public bool? MarkingBlocked { get; set; }
    public int? MarkingNoticeMemoryPercent { get; set; }
    public int? MarkingNoticeCount { get; set; }
    public int? IsmUnsentCount { get; set; }
    public DateTime? IsmFirstUnsentDateTime { get; set; }
    public int? IsmErrorCode { get; set; }
    public string? IsmErrorText { get; set; }
    public int? IsmNetworkErrorCode { get; set; }
    public string? IsmNetworkErrorText { get; set; }

    // Статус и принтер
    public bool? IsBlocked { get; set; }
    public bool? PaperPresent { get; set; }
    public bool? PaperNearEnd { get; set; }
    public bool? CoverOpened { get; set; }
    public bool? PrinterConnectionLost { get; set; }
    public bool? PrinterError { get; set; }
    public bool? CutError { get; set; }
    public bool? PrinterOverheat { get; set; }
    public bool? HasOpenDocument { get; set; }
    /// <summary>
    /// Empty both when no fault bit is set and when the fatal-status query failed.
    /// </summary>
    public List<string> FatalErrors { get; set; } = new();

    // Часы и питание
    public DateTime? KktDateTime { get; set; }
    /// <summary>
    /// Local PC time taken right after the register clock was read, so the two clocks can be
    /// compared.
    /// </summary>
    public DateTime? KktDateTimeReadAt { get; set; }
    public double? RtcBatteryVoltage { get; set; }
    public bool? UseBattery { get; set; }
    public int? BatteryCharge { get; set; }
    public double? BatteryVoltage { get; set; }
    public bool? BatteryCharging { get; set; }
    public bool? CanPrintOnBattery { get; set; }
    public double? PowerSupplyVoltage { get; set; }

    // Привязка к программе
    public bool? SoftBound { get; set; }
    public bool? SoftLocked { get; set; }
    public string? SoftLockName { get; set; }
    public int? SoftLockDaysToCheck { get; set; }

    /// <summary>ФФД 1.1 и выше (FfdNumber «1.1», «1.2»).</summary>
    public bool IsFfd11OrHigher => FfdVersion() >= 110;

    /// <summary>ФФД 1.2 и выше.</summary>
    public bool IsFfd12OrHigher => FfdVersion() >= 120;

    // "1.05" → 105, "1.1" → 110, "1.2" → 120; an unknown text gives 0.
    private int FfdVersion()
    {
        // Exactly two dot-separated integer parts are required. "1.2.0", "1" and "" all give 0. A
        // one-digit minor part is scaled by ten, so "1.1" (110) ranks above "1.05" (105).
        var parts = (FfdNumber ?? "").Trim().Split('.');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var major) || !int.TryParse(parts[1], out var minor))
            return 0;
        return major * 100 + (parts[1].Length == 1 ? minor * 10 : minor);
    }
}
