/*
 * Wraps the libfptr10 driver for the register in use: connecting by USB or TCP, reading a full
 * KktSnapshot, shift and report commands, correction receipts, and device and driver settings.
 * Each driver method returns 0 on success. Operations go through Call, which records or clears the
 * last error. Status reads go through Read, which only logs, so the error of a failed operation
 * outlives later snapshots. Most methods set driver parameters and then make one driver call, so
 * each parameter setup must come immediately before its call. ProbeByIp uses its own driver
 * instance, so probing does not touch the main connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Atol.Drivers10.Fptr;
using EvvoDex.Models;
using static Atol.Drivers10.Fptr.Constants;

namespace EvvoDex.Services;

/// <summary>
/// Обёртка над драйвером ККТ АТОЛ (libfptr10): подключение, чтение снимка состояния, смена,
/// отчёты, чек коррекции, настройки. Каждая неудачная операция драйвера запоминает код, текст и
/// этап ошибки; успешная — очищает их. Чтение состояния их не трогает.
/// </summary>
public sealed class AtolFptr10Service : IDisposable
{
    /// <summary>
    /// The single driver instance behind every method except ProbeByIp.
    /// </summary>
    private readonly Fptr _fptr = new();
    /// <summary>
    /// Set on each connect attempt, even a failed one. It is copied into every snapshot's ComPort
    /// and status text.
    /// </summary>
    private string _portText = "-";

    public int LastErrorCode { get; private set; }
    public string LastErrorText { get; private set; } = "";
    public string LastErrorStage { get; private set; } = "";
    /// <summary>Понятный текст для известного случая, иначе null.</summary>
    public string? LastErrorOverride { get; private set; }

    public bool IsOpened => _fptr.isOpened();

    /// <summary>Подключение по USB/COM с автоопределением модели.</summary>
    public bool ConnectUsb(Action<string> log)
    {
        // Closes any existing connection before the port settings are replaced.
        Close();
        _fptr.setSingleSetting(LIBFPTR_SETTING_MODEL, LIBFPTR_MODEL_ATOL_AUTO.ToString());
        _fptr.setSingleSetting(LIBFPTR_SETTING_PORT, LIBFPTR_PORT_USB.ToString());
        _fptr.applySingleSettings();
        _portText = "USB";
        return Call("open", _fptr.open(), log);
    }

    /// <summary>Подключение по TCP/IP.</summary>
    public bool ConnectTcp(Action<string> log, string ip, int port)
    {
        Close();
        Configure(_fptr, ip, port);
        _portText = $"TCP {ip}:{port}";
        if (Call("open", _fptr.open(), log)) return true;
        // Set after Call rather than before, because Call resets the override on every result.
        LastErrorOverride = $"ККМ не отвечает по адресу {ip}:{port} — проверьте, что касса включена и в той же сети.";
        return false;
    }

    public void Close()
    {
        // Does nothing when no connection is open, so both connect methods and Dispose can call it
        // unconditionally.
        if (_fptr.isOpened()) _fptr.close();
    }

    /// <summary>Пробует подключиться к ККМ по IP своим экземпляром драйвера; модель и заводской номер либо null.</summary>
    public (string ModelName, string SerialNumber)? ProbeByIp(Action<string> log, string ip, int port)
    {
        // This instance is disposed on return and never sets the LastError properties. Only an
        // open failure is logged.
        using var probe = new Fptr();
        Configure(probe, ip, port);
        if (probe.open() != 0)
        {
            log?.Invoke($"Probe {ip}:{port}: {probe.errorDescription()} (код {probe.errorCode()})");
            return null;
        }
        try
        {
            probe.setParam(LIBFPTR_PARAM_DATA_TYPE, LIBFPTR_DT_STATUS);
            // A failed status query returns null without logging.
            if (probe.queryData() != 0) return null;
            return (probe.getParamString(LIBFPTR_PARAM_MODEL_NAME), probe.getParamString(LIBFPTR_PARAM_SERIAL_NUMBER));
        }
        finally
        {
            // Closes the probe connection even if reading the parameters throws; the using
            // statement then disposes the instance.
            probe.close();
        }
    }

    /// <summary>
    /// Shared by ConnectTcp and ProbeByIp. The four settings take effect together at
    /// applySingleSettings.
    /// </summary>
    private static void Configure(Fptr fptr, string ip, int port)
    {
        fptr.setSingleSetting(LIBFPTR_SETTING_MODEL, LIBFPTR_MODEL_ATOL_AUTO.ToString());
        fptr.setSingleSetting(LIBFPTR_SETTING_PORT, LIBFPTR_PORT_TCPIP.ToString());
        fptr.setSingleSetting(LIBFPTR_SETTING_IPADDRESS, ip);
        fptr.setSingleSetting(LIBFPTR_SETTING_IPPORT, port.ToString());
        fptr.applySingleSettings();
    }

    // ========== СНИМОК ==========

    /// <summary>Читает полный снимок состояния ККТ; без подключения — IsConnected = false.</summary>
    public KktSnapshot ReadSnapshot(Action<string> log)
    {
        // The snapshot starts with the port text and IsConnected false, so an early return still
        // reports which port was tried.
        var s = new KktSnapshot { ComPort = _portText };
        if (!_fptr.isOpened())
        {
            s.StatusText = "Не подключено";
            return s;
        }

        // Everything else depends on this basic status query. If it fails, the snapshot returns
        // early with the driver's error description and the other groups are skipped.
        if (Query(log, LIBFPTR_DT_STATUS))
        {
            s.IsConnected = true;
            s.ModelName = _fptr.getParamString(LIBFPTR_PARAM_MODEL_NAME);
            s.SerialNumber = _fptr.getParamString(LIBFPTR_PARAM_SERIAL_NUMBER);
            // The shift state is treated as three cases: closed, expired, or anything else as
            // open. An expired shift therefore still shows "ОТКРЫТА", with IsShiftExpired24h set.
            var shiftState = (int)_fptr.getParamInt(LIBFPTR_PARAM_SHIFT_STATE);
            s.ShiftNumber = (int)_fptr.getParamInt(LIBFPTR_PARAM_SHIFT_NUMBER);
            s.ShiftText = shiftState == LIBFPTR_SS_CLOSED ? "ЗАКРЫТА" : "ОТКРЫТА";
            s.IsShiftExpired24h = shiftState == LIBFPTR_SS_EXPIRED;
            s.KktDateTime = _fptr.getParamDateTime(LIBFPTR_PARAM_DATE_TIME);
            s.KktDateTimeReadAt = DateTime.Now;
            if (shiftState != LIBFPTR_SS_CLOSED)
            {
                s.ShiftOpenedAt = _fptr.getParamDateTime(LIBFPTR_PARAM_SHIFT_OPENED_DATE_TIME);
                // The deadline is 24 hours after opening. A shift opened at 09:15 reads "до" 09:15
                // of the next day.
                s.Shift24hText = s.IsShiftExpired24h ? "Истекла" : "до " + s.ShiftOpenedAt.Value.AddHours(24).ToString("dd.MM.yyyy HH:mm");
            }
            else
            {
                s.Shift24hText = "-";
            }
            s.PaperPresent = _fptr.getParamBool(LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT);
            s.PaperNearEnd = _fptr.getParamBool(LIBFPTR_PARAM_PAPER_NEAR_END);
            s.CoverOpened = _fptr.getParamBool(LIBFPTR_PARAM_COVER_OPENED);
            s.IsBlocked = _fptr.getParamBool(LIBFPTR_PARAM_BLOCKED);
            s.KktFiscal = _fptr.getParamBool(LIBFPTR_PARAM_FISCAL);
            s.FnFiscal = _fptr.getParamBool(LIBFPTR_PARAM_FN_FISCAL);
            s.FnPresent = _fptr.getParamBool(LIBFPTR_PARAM_FN_PRESENT);
            s.FnInvalid = _fptr.getParamBool(LIBFPTR_PARAM_INVALID_FN);
            s.PrinterConnectionLost = _fptr.getParamBool(LIBFPTR_PARAM_PRINTER_CONNECTION_LOST);
            s.PrinterError = _fptr.getParamBool(LIBFPTR_PARAM_PRINTER_ERROR);
            s.CutError = _fptr.getParamBool(LIBFPTR_PARAM_CUT_ERROR);
            s.PrinterOverheat = _fptr.getParamBool(LIBFPTR_PARAM_PRINTER_OVERHEAT);
            s.HasOpenDocument = _fptr.getParamBool(LIBFPTR_PARAM_DOCUMENT_OPENED);
            // Opening is allowed only for a closed shift on a register not reported blocked.
            s.CanOpenShift = shiftState == LIBFPTR_SS_CLOSED && s.IsBlocked != true;
            s.StatusText = $"Подключено: {s.ModelName} ({_portText})";
        }
        else
        {
            s.StatusText = "Нет связи с ККМ: " + _fptr.errorDescription();
            return s;
        }

        // The power, fatal-status and soft-lock queries are independent. A failed query leaves its
        // fields null or empty and reading continues.
        if (Query(log, LIBFPTR_DT_POWER_SOURCE_STATE))
        {
            s.UseBattery = _fptr.getParamBool(LIBFPTR_PARAM_USE_BATTERY);
            s.BatteryCharge = (int)_fptr.getParamInt(LIBFPTR_PARAM_BATTERY_CHARGE);
            s.BatteryVoltage = _fptr.getParamDouble(LIBFPTR_PARAM_VOLTAGE);
            s.BatteryCharging = _fptr.getParamBool(LIBFPTR_PARAM_BATTERY_CHARGING);
            s.CanPrintOnBattery = _fptr.getParamBool(LIBFPTR_PARAM_CAN_PRINT_WHILE_ON_BATTERY);
            s.RtcBatteryVoltage = _fptr.getParamDouble(LIBFPTR_PARAM_RTC_BATTERY_VOLTAGE);
            s.PowerSupplyVoltage = _fptr.getParamDouble(LIBFPTR_PARAM_POWER_SUPPLY_VOLTAGE);
        }

        if (Query(log, LIBFPTR_DT_FATAL_STATUS))
        {
            if (_fptr.getParamBool(LIBFPTR_PARAM_RTC_FAULT)) s.FatalErrors.Add("сбой часов");
            if (_fptr.getParamBool(LIBFPTR_PARAM_MEMORY_FAULT)) s.FatalErrors.Add("сбой памяти");
            if (_fptr.getParamBool(LIBFPTR_PARAM_NEED_REBOOT)) s.FatalErrors.Add("требуется перезагрузка");
            if (_fptr.getParamBool(LIBFPTR_PARAM_FN_FROM_OTHER_KKT)) s.FatalErrors.Add("ФН из другой ККТ");
        }

        if (Query(log, LIBFPTR_DT_SOFTLOCK_STATUS))
        {
            s.SoftBound = _fptr.getParamBool(LIBFPTR_PARAM_SOFTLOCK_BOUND);
            s.SoftLocked = _fptr.getParamBool(LIBFPTR_PARAM_SOFTLOCK_LOCKED);
            s.SoftLockName = _fptr.getParamString(LIBFPTR_PARAM_SOFTLOCK_NAME);
            s.SoftLockDaysToCheck = (int)_fptr.getParamInt(LIBFPTR_PARAM_SOFTLOCK_DAYS_TO_CHECK);
        }

        // The fiscal-drive data is read whenever the basic status query succeeded, regardless of
        // the three optional queries above.
        ReadFn(s, log);
        return s;
    }

    private void ReadFn(KktSnapshot s, Action<string> log)
    {
        if (FnQuery(log, LIBFPTR_FNDT_FN_INFO))
        {
            s.FnNumber = _fptr.getParamString(LIBFPTR_PARAM_FN_SERIAL_NUMBER);
            // An unknown state code leaves FnState null.
            s.FnState = (int)_fptr.getParamInt(LIBFPTR_PARAM_FN_STATE) switch
            {
                LIBFPTR_FNS_INITIAL => FnLifeState.Initial,
                LIBFPTR_FNS_CONFIGURED => FnLifeState.Configured,
                LIBFPTR_FNS_FISCAL_MODE => FnLifeState.FiscalMode,
                LIBFPTR_FNS_POSTFISCAL_MODE => FnLifeState.PostFiscalMode,
                LIBFPTR_FNS_ACCESS_ARCHIVE => FnLifeState.AccessArchive,
                _ => null
            };
            // The raw mask is stored, and each named bit is tested separately. A mask with only
            // the replacement bit set gives FnNeedReplacement true and the other four flags false.
            var flags = (int)_fptr.getParamInt(LIBFPTR_PARAM_FN_FLAGS);
            s.FnFlags = flags;
            s.FnNeedReplacement = (flags & LIBFPTR_FNF_REPLACEMENT_REQUIRED) != 0;
            s.FnResourceExhausted = (flags & LIBFPTR_FNF_RESOURCE_EXHAUSTED) != 0;
            s.FnMemoryOverflow = (flags & LIBFPTR_FNF_MEMORY_OVERFLOW) != 0;
            s.FnOfdTimeout = (flags & LIBFPTR_FNF_OFD_TIMEOUT) != 0;
            s.FnCriticalError = (flags & LIBFPTR_FNF_CRITICAL_ERROR) != 0;
        }

        if (FnQuery(log, LIBFPTR_FNDT_VALIDITY))
        {
            s.FnValidTo = _fptr.getParamDateTime(LIBFPTR_PARAM_DATE_TIME);
            s.FnDaysLeft = (int)_fptr.getParamInt(LIBFPTR_PARAM_FN_DAYS_REMAIN);
            s.FnRegistrationsRemain = (int)_fptr.getParamInt(LIBFPTR_PARAM_REGISTRATIONS_REMAIN);
            s.FnDocumentsResource = (int)_fptr.getParamInt(LIBFPTR_PARAM_FN_DOCUMENTS_RESOURCE);
        }

        if (FnQuery(log, LIBFPTR_FNDT_OFD_EXCHANGE_STATUS))
        {
            var unsent = (int)_fptr.getParamInt(LIBFPTR_PARAM_DOCUMENTS_COUNT);
            s.OfdUnsentDocumentsCount = unsent;
            s.OfdHasUnsent = unsent > 0;
            // With zero unsent documents, the first-unsent number and time stay null. The last
            // successful connection is read either way.
            if (unsent > 0)
            {
                s.OfdFirstUnsentDocumentNumber = (int)_fptr.getParamInt(LIBFPTR_PARAM_DOCUMENT_NUMBER);
                s.OfdFirstUnsentDateTime = _fptr.getParamDateTime(LIBFPTR_PARAM_DATE_TIME);
            }
            s.OfdLastSuccessfulConnection = _fptr.getParamDateTime(LIBFPTR_PARAM_LAST_SUCCESSFUL_OFD_CONNECTION_DATE_TIME);
        }

        if (FnQuery(log, LIBFPTR_FNDT_ERRORS))
        {
            s.OfdNetworkErrorCode = (int)_fptr.getParamInt(LIBFPTR_PARAM_NETWORK_ERROR);
            s.OfdNetworkErrorText = _fptr.getParamString(LIBFPTR_PARAM_NETWORK_ERROR_TEXT);
            s.OfdErrorCode = (int)_fptr.getParamInt(LIBFPTR_PARAM_OFD_ERROR);
            s.OfdErrorText = _fptr.getParamString(LIBFPTR_PARAM_OFD_ERROR_TEXT);
            s.FnErrorCode = (int)_fptr.getParamInt(LIBFPTR_PARAM_FN_ERROR);
            s.FnErrorText = _fptr.getParamString(LIBFPTR_PARAM_FN_ERROR_TEXT);
        }

        if (FnQuery(log, LIBFPTR_FNDT_ISM_EXCHANGE_STATUS))
        {
            s.IsmUnsentCount = (int)_fptr.getParamInt(LIBFPTR_PARAM_DOCUMENTS_COUNT);
            s.IsmFirstUnsentDateTime = _fptr.getParamDateTime(LIBFPTR_PARAM_DATE_TIME);
        }

        // ISM errors reuse the same network and OFD parameter ids as the OFD error query, with a
        // different FN data type.
        if (FnQuery(log, LIBFPTR_FNDT_ISM_ERRORS))
        {
            s.IsmNetworkErrorCode = (int)_fptr.getParamInt(LIBFPTR_PARAM_NETWORK_ERROR);
            s.IsmNetworkErrorText = _fptr.getParamString(LIBFPTR_PARAM_NETWORK_ERROR_TEXT);
            s.IsmErrorCode = (int)_fptr.getParamInt(LIBFPTR_PARAM_OFD_ERROR);
            s.IsmErrorText = _fptr.getParamString(LIBFPTR_PARAM_OFD_ERROR_TEXT);
        }

        if (FnQuery(log, LIBFPTR_FNDT_MARKING_MODE_STATUS))
        {
            s.MarkingBlocked = _fptr.getParamBool(LIBFPTR_PARAM_MARKING_BLOCKED);
            s.MarkingNoticeMemoryPercent = (int)_fptr.getParamInt(LIBFPTR_PARAM_NOTICE_MEMORY_PERCENT);
            s.MarkingNoticeCount = (int)_fptr.getParamInt(LIBFPTR_PARAM_NOTICE_COUNT);
        }

        // Регистрационные данные — по тегам ФН.
        s.KktRegNumber = ReadTag(1037, log);
        s.Inn = ReadTag(1018, log);
        s.OrgName = ReadTag(1048, log);
        s.TaxSystems = ReadTag(1062, log);
        // Tag 1209 supplies the text that IsFfd11OrHigher and IsFfd12OrHigher parse.
        s.FfdNumber = ReadTag(1209, log);
        s.FfdKkt = ReadTag(1189, log);
        s.FfdFn = ReadTag(1190, log);
        s.OfdInn = ReadTag(1017, log);
        s.OfdName = ReadTag(1046, log);
        s.RetailAddress = ReadTag(1009, log);
        s.PlaceOfSettlement = ReadTag(1187, log);
        s.MarkingEnabled = ReadTag(1290, log);
        s.ExciseEnabled = ReadTag(1207, log);
    }

    /// <summary>
    /// The data type and tag number are set immediately before fnQueryData. The value is always
    /// taken as a string. A failed read is logged and gives null without recording LastError.
    /// </summary>
    private string? ReadTag(int tag, Action<string> log)
    {
        _fptr.setParam(LIBFPTR_PARAM_FN_DATA_TYPE, LIBFPTR_FNDT_TAG_VALUE);
        _fptr.setParam(LIBFPTR_PARAM_TAG_NUMBER, tag);
        return Read("fnQueryData(тег " + tag + ")", _fptr.fnQueryData(), log) ? _fptr.getParamString(LIBFPTR_PARAM_TAG_VALUE) : null;
    }

    /// <summary>
    /// Sets the data type and then queries through Read, so a failure is logged but not recorded as
    /// the last error.
    /// </summary>
    private bool Query(Action<string> log, int dataType)
    {
        _fptr.setParam(LIBFPTR_PARAM_DATA_TYPE, dataType);
        return Read("queryData(" + dataType + ")", _fptr.queryData(), log);
    }

    private bool FnQuery(Action<string> log, int dataType)
    {
        _fptr.setParam(LIBFPTR_PARAM_FN_DATA_TYPE, dataType);
        return Read("fnQueryData(" + dataType + ")", _fptr.fnQueryData(), log);
    }

    // ========== СМЕНА И ДОКУМЕНТЫ ==========

    /// <summary>Регистрация кассира (теги 1021, 1203) перед операцией.</summary>
    public bool OperatorLogin(string cashierName, string? cashierInn, Action<string> log)
    {
        // The cashier INN is sent as tag 1203 only when it is not blank.
        _fptr.setParam(1021, cashierName);
        if (!string.IsNullOrWhiteSpace(cashierInn)) _fptr.setParam(1203, cashierInn);
        return Call("operatorLogin", _fptr.operatorLogin(), log);
    }

    public bool OpenShift(Action<string> log) => Call("openShift", _fptr.openShift(), log);

    /// <summary>Z-отчёт; printZeroSums — флаг печати нулевых сумм для этого отчёта.</summary>
    public bool CloseShift(bool printZeroSums, Action<string> log)
    {
        _fptr.setParam(LIBFPTR_PARAM_REPORT_TYPE, LIBFPTR_RT_CLOSE_SHIFT);
        _fptr.setParam(LIBFPTR_PARAM_PRINT_ZERO_SUMS, printZeroSums);
        return Call("report(Z)", _fptr.report(), log);
    }

    public bool PrintLastDocumentCopy(Action<string> log)
    {
        _fptr.setParam(LIBFPTR_PARAM_REPORT_TYPE, LIBFPTR_RT_LAST_DOCUMENT);
        return Call("report(копия)", _fptr.report(), log);
    }

    /// <summary>Чек коррекции: открытие (тип, теги 1173/1178/1179), позиции, оплата, закрытие.</summary>
    public bool PrintCorrectionReceipt(CorrectionReceiptRequest request, Action<string> log)
    {
        // If the cashier login fails, nothing is opened and the login error stays recorded.
        if (!OperatorLogin(request.CashierName, request.CashierInn, log)) return false;

        // Income, and any value not listed, maps to a sell correction.
        _fptr.setParam(LIBFPTR_PARAM_RECEIPT_TYPE, request.ReceiptType switch
        {
            CorrectionReceiptType.Expense => LIBFPTR_RT_BUY_CORRECTION,
            CorrectionReceiptType.ReturnIncome => LIBFPTR_RT_SELL_RETURN_CORRECTION,
            CorrectionReceiptType.ReturnExpense => LIBFPTR_RT_BUY_RETURN_CORRECTION,
            _ => LIBFPTR_RT_SELL_CORRECTION
        });
        // ByOrder is sent as 1; Self, and any other value, as 0.
        _fptr.setParam(1173, request.Cause == CorrectionCause.ByOrder ? 1 : 0);
        _fptr.setParam(1178, request.BaseDate);
        _fptr.setParam(1179, request.BaseNumber ?? "");
        // The description goes out as tag 1177 only below FFD 1.2 and only when it is not blank.
        if (!request.IsFfd12OrHigher && !string.IsNullOrWhiteSpace(request.Description))
            _fptr.setParam(1177, request.Description);
        if (!Call("openReceipt", _fptr.openReceipt(), log)) return false;

        decimal total = 0;
        foreach (var item in request.Items)
        {
            _fptr.setParam(LIBFPTR_PARAM_COMMODITY_NAME, item.Name);
            _fptr.setParam(LIBFPTR_PARAM_PRICE, (double)item.Price);
            _fptr.setParam(LIBFPTR_PARAM_QUANTITY, (double)item.Quantity);
            _fptr.setParam(LIBFPTR_PARAM_TAX_TYPE, TaxType(item.Vat));
            // A failed line cancels the receipt. The error from the registration step stays as the
            // last error.
            if (!Call("registration", _fptr.registration(), log)) return Cancel(log);
            // The payment sum is the total of the per-line amounts, each rounded to two decimals
            // with decimal Math.Round's default to-even rule. For example, 0.125 × 1 adds 0.12,
            // and 33.333 × 3 adds 100.00. An empty item list pays 0.
            total += Math.Round(item.Price * item.Quantity, 2);
        }

        _fptr.setParam(LIBFPTR_PARAM_PAYMENT_TYPE, request.PaymentType == CorrectionPaymentType.Cash ? LIBFPTR_PT_CASH : LIBFPTR_PT_ELECTRONICALLY);
        // The decimal total is converted to double because the driver takes a floating-point sum.
        _fptr.setParam(LIBFPTR_PARAM_PAYMENT_SUM, (double)total);
        // A failure at payment or at closing also cancels the receipt, and the failing step's
        // error is kept.
        if (!Call("payment", _fptr.payment(), log)) return Cancel(log);
        if (!Call("closeReceipt", _fptr.closeReceipt(), log)) return Cancel(log);
        // Invariant culture keeps a dot as the decimal separator in the log, whatever the PC's
        // locale.
        log?.Invoke($"Чек коррекции пробит: {request.ReceiptType}, сумма {total.ToString("0.00", CultureInfo.InvariantCulture)}");
        return true;
    }

    private bool Cancel(Action<string> log)
    {
        // The cancel result is not recorded, so the error of the failed step stays.
        _fptr.cancelReceipt();
        log?.Invoke("Чек коррекции отменён.");
        return false;
    }

    /// <summary>
    /// NoVat, and any value not listed, maps to LIBFPTR_TAX_NO.
    /// </summary>
    private static int TaxType(CorrectionVat vat) => vat switch
    {
        CorrectionVat.Vat22 => LIBFPTR_TAX_VAT22,
        CorrectionVat.Vat20 => LIBFPTR_TAX_VAT20,
        CorrectionVat.Vat10 => LIBFPTR_TAX_VAT10,
        CorrectionVat.Vat7 => LIBFPTR_TAX_VAT7,
        CorrectionVat.Vat5 => LIBFPTR_TAX_VAT5,
        CorrectionVat.Vat0 => LIBFPTR_TAX_VAT0,
        CorrectionVat.Vat22_122 => LIBFPTR_TAX_VAT122,
        CorrectionVat.Vat20_120 => LIBFPTR_TAX_VAT120,
        CorrectionVat.Vat10_110 => LIBFPTR_TAX_VAT110,
        CorrectionVat.Vat7_107 => LIBFPTR_TAX_VAT107,
        CorrectionVat.Vat5_105 => LIBFPTR_TAX_VAT105,
        _ => LIBFPTR_TAX_NO
    };

    // ========== НАСТРОЙКИ ==========

    /// <summary>Значение настройки ККТ или null, если прочитать не удалось.</summary>
    public string? ReadDeviceSetting(int settingId, Action<string> log)
    {
        // A failed read returns null and is only logged; LastError is not changed.
        _fptr.setParam(LIBFPTR_PARAM_SETTING_ID, settingId);
        return Read($"readDeviceSetting({settingId})", _fptr.readDeviceSetting(), log)
            ? _fptr.getParamString(LIBFPTR_PARAM_SETTING_VALUE) : null;
    }

    /// <summary>Записывает настройку ККТ и применяет её.</summary>
    public bool WriteDeviceSetting(int settingId, string value, Action<string> log)
    {
        _fptr.setParam(LIBFPTR_PARAM_SETTING_ID, settingId);
        _fptr.setParam(LIBFPTR_PARAM_SETTING_VALUE, value);
        // Because of the short-circuit, commitSettings runs only after a successful write. The
        // recorded error belongs to whichever step failed first.
        return Call($"writeDeviceSetting({settingId})", _fptr.writeDeviceSetting(), log)
               && Call("commitSettings", _fptr.commitSettings(), log);
    }

    public string GetDriverSetting(string key) => _fptr.getSingleSetting(key);

    /// <summary>
    /// The new value takes effect at once through applySingleSettings.
    /// </summary>
    public void SetDriverSetting(string key, string value)
    {
        _fptr.setSingleSetting(key, value);
        _fptr.applySingleSettings();
    }

    /// <summary>
    /// Result of a status query. Queries leave the last error of an operation in place, so the
    /// block reasons and the correction results can still show it after the snapshot is re-read.
    /// </summary>
    private bool Read(string stage, int result, Action<string> log)
    {
        // Logs the driver's code and description; nothing is stored.
        if (result != 0)
            log?.Invoke($"Драйвер: {stage} — ошибка {_fptr.errorCode()}: {_fptr.errorDescription()}");
        return result == 0;
    }

    /// <summary>Проверяет результат операции драйвера и запоминает ошибку.</summary>
    private bool Call(string stage, int result, Action<string> log)
    {
        // Success clears all four error properties, including an override left by ConnectTcp.
        if (result == 0)
        {
            LastErrorCode = 0;
            LastErrorText = "";
            LastErrorStage = "";
            LastErrorOverride = null;
            return true;
        }
        LastErrorCode = _fptr.errorCode();
        LastErrorText = _fptr.errorDescription();
        LastErrorStage = stage;
        // The override is cleared on failure too, so an earlier friendly text is never shown for a
        // new error.
        LastErrorOverride = null;
        log?.Invoke($"Драйвер: {stage} — ошибка {LastErrorCode}: {LastErrorText}");
        return false;
    }

    public void Dispose()
    {
        // Closes any open connection before releasing the driver instance.
        Close();
        _fptr.Dispose();
    }
}
