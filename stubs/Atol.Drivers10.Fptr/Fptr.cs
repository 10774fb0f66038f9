// Stand-in for the ATOL driver (libfptr10 .NET API, a device driver not on NuGet): the calls that
// AtolFptr10Service makes, over the one simulated register of SimulatedRegister.Current. USB/COM
// open finds that register; TCP open first connects to the given address and port.
using System.Globalization;
using System.Net.Sockets;
using static Atol.Drivers10.Fptr.Constants;

namespace Atol.Drivers10.Fptr;

public sealed class Fptr : IDisposable
{
    private readonly Dictionary<string, string> _pendingSettings = new();
    private readonly Dictionary<string, string> _settings = new();
    private readonly Dictionary<int, object> _input = new();
    private readonly Dictionary<int, object> _output = new();
    private bool _opened;
    private int _errorCode;
    private string _errorText = "Ошибок нет";
    private PrintedDocument? _receipt;
    private decimal _paid;

    private static SimulatedRegister R => SimulatedRegister.Current;

    public void setSingleSetting(string key, string value) => _pendingSettings[key] = value;

    public int applySingleSettings()
    {
        foreach (var kv in _pendingSettings)
        {
            _settings[kv.Key] = kv.Value;
            lock (R.Sync) R.DriverSettings[kv.Key] = kv.Value;
        }
        _pendingSettings.Clear();
        return Ok();
    }

    public string getSingleSetting(string key)
    {
        lock (R.Sync) return R.DriverSettings.TryGetValue(key, out var v) ? v : "";
    }

    /// <summary>
    /// Model, COM file and baud rate settings are ignored in this stub, unlike the real driver,
    /// which uses them to reach the device.
    /// </summary>
    public int open()
    {
        if (_settings.GetValueOrDefault(LIBFPTR_SETTING_PORT) == LIBFPTR_PORT_TCPIP.ToString())
        {
            var host = _settings.GetValueOrDefault(LIBFPTR_SETTING_IPADDRESS) ?? "";
            int.TryParse(_settings.GetValueOrDefault(LIBFPTR_SETTING_IPPORT), out var port);
            try
            {
                using var tcp = new TcpClient();
                if (!tcp.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(3)))
                    return Fail(LIBFPTR_ERROR_NO_CONNECTION, "Нет связи");
            }
            catch (Exception)
            {
                return Fail(LIBFPTR_ERROR_NO_CONNECTION, "Нет связи");
            }
        }
        _opened = true;
        return Ok();
    }

    public int close()
    {
        _opened = false;
        return Ok();
    }

    public bool isOpened() => _opened;

    public int errorCode() => _errorCode;

    public string errorDescription() => _errorText;

    public void setParam(int id, string value) => _input[id] = value;
    public void setParam(int id, int value) => _input[id] = value;
    public void setParam(int id, bool value) => _input[id] = value;
    public void setParam(int id, double value) => _input[id] = value;
    public void setParam(int id, DateTime value) => _input[id] = value;

    public string getParamString(int id) => _output.TryGetValue(id, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "";
    public uint getParamInt(int id) => _output.TryGetValue(id, out var v) ? Convert.ToUInt32(v) : 0;
    public bool getParamBool(int id) => _output.TryGetValue(id, out var v) && Convert.ToBoolean(v);
    public double getParamDouble(int id) => _output.TryGetValue(id, out var v) ? Convert.ToDouble(v) : 0;
    public DateTime getParamDateTime(int id) => _output.TryGetValue(id, out var v) ? (DateTime)v : default;

    public int queryData() => Run(() =>
    {
        switch (In<int>(LIBFPTR_PARAM_DATA_TYPE))
        {
            case LIBFPTR_DT_STATUS:
                Out(LIBFPTR_PARAM_MODEL_NAME, R.ModelName);
                Out(LIBFPTR_PARAM_SERIAL_NUMBER, R.SerialNumber);
                Out(LIBFPTR_PARAM_SHIFT_STATE, !R.ShiftOpened ? LIBFPTR_SS_CLOSED : R.ShiftExpired ? LIBFPTR_SS_EXPIRED : LIBFPTR_SS_OPENED);
                Out(LIBFPTR_PARAM_SHIFT_NUMBER, R.ShiftNumber);
                Out(LIBFPTR_PARAM_SHIFT_OPENED_DATE_TIME, R.ShiftOpened ? R.ShiftOpenedAt : default);
                Out(LIBFPTR_PARAM_DATE_TIME, R.Now);
                Out(LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT, R.PaperPresent);
                Out(LIBFPTR_PARAM_PAPER_NEAR_END, R.PaperNearEnd);
                Out(LIBFPTR_PARAM_COVER_OPENED, R.CoverOpened);
                Out(LIBFPTR_PARAM_BLOCKED, R.Blocked);
                Out(LIBFPTR_PARAM_FISCAL, R.Fiscal);
                Out(LIBFPTR_PARAM_FN_FISCAL, R.FnFiscal);
                Out(LIBFPTR_PARAM_FN_PRESENT, R.FnPresent);
                Out(LIBFPTR_PARAM_INVALID_FN, R.FnFromOtherKkt);
                Out(LIBFPTR_PARAM_PRINTER_CONNECTION_LOST, R.PrinterConnectionLost);
                Out(LIBFPTR_PARAM_PRINTER_ERROR, R.PrinterError);
                Out(LIBFPTR_PARAM_CUT_ERROR, R.CutError);
                Out(LIBFPTR_PARAM_PRINTER_OVERHEAT, R.PrinterOverheat);
                Out(LIBFPTR_PARAM_DOCUMENT_OPENED, _receipt != null);
                return Ok();
            case LIBFPTR_DT_POWER_SOURCE_STATE:
                Out(LIBFPTR_PARAM_USE_BATTERY, R.UseBattery);
                Out(LIBFPTR_PARAM_BATTERY_CHARGE, R.BatteryCharge);
                Out(LIBFPTR_PARAM_VOLTAGE, R.BatteryVoltage);
                Out(LIBFPTR_PARAM_BATTERY_CHARGING, R.BatteryCharging);
                Out(LIBFPTR_PARAM_CAN_PRINT_WHILE_ON_BATTERY, !R.UseBattery || R.BatteryCharge > 5);
                Out(LIBFPTR_PARAM_RTC_BATTERY_VOLTAGE, R.RtcBatteryVoltage);
                Out(LIBFPTR_PARAM_POWER_SUPPLY_VOLTAGE, R.PowerSupplyVoltage);
                return Ok();
            case LIBFPTR_DT_FATAL_STATUS:
                Out(LIBFPTR_PARAM_RTC_FAULT, R.RtcFault);
                // Memory fault is a fixed false in this stub; the real driver reports the device's
                // state.
                Out(LIBFPTR_PARAM_MEMORY_FAULT, false);
                Out(LIBFPTR_PARAM_NEED_REBOOT, R.NeedReboot);
                Out(LIBFPTR_PARAM_FN_FROM_OTHER_KKT, R.FnFromOtherKkt);
                return Ok();
            case LIBFPTR_DT_SOFTLOCK_STATUS:
                Out(LIBFPTR_PARAM_SOFTLOCK_BOUND, R.SoftBound);
                Out(LIBFPTR_PARAM_SOFTLOCK_LOCKED, R.SoftLocked);
                Out(LIBFPTR_PARAM_SOFTLOCK_NAME, R.SoftLockName);
                Out(LIBFPTR_PARAM_SOFTLOCK_DAYS_TO_CHECK, R.SoftLockDaysToCheck);
                return Ok();
            default:
                return Fail(LIBFPTR_ERROR_NOT_SUPPORTED, "Не поддерживается в данном режиме");
        }
    });

    public int fnQueryData() => Run(() =>
    {
        if (!R.FnPresent) return Fail(166, "ФН не найден");
        switch (In<int>(LIBFPTR_PARAM_FN_DATA_TYPE))
        {
            case LIBFPTR_FNDT_TAG_VALUE:
                var tag = In<int>(LIBFPTR_PARAM_TAG_NUMBER);
                if (!R.Registration.TryGetValue(tag, out var value)) return Fail(LIBFPTR_ERROR_INVALID_PARAM, "Неверное значение параметра");
                Out(LIBFPTR_PARAM_TAG_VALUE, value);
                return Ok();
            case LIBFPTR_FNDT_FN_INFO:
                Out(LIBFPTR_PARAM_FN_SERIAL_NUMBER, R.FnSerialNumber);
                Out(LIBFPTR_PARAM_FN_STATE, R.FnState);
                Out(LIBFPTR_PARAM_FN_FLAGS, R.FnFlags);
                return Ok();
            case LIBFPTR_FNDT_VALIDITY:
                Out(LIBFPTR_PARAM_DATE_TIME, R.FnValidTo);
                Out(LIBFPTR_PARAM_FN_DAYS_REMAIN, Math.Max(0, (R.FnValidTo.Date - R.Now.Date).Days));
                Out(LIBFPTR_PARAM_REGISTRATIONS_REMAIN, R.RegistrationsRemain);
                Out(LIBFPTR_PARAM_FN_DOCUMENTS_RESOURCE, R.FnDocumentsResource);
                return Ok();
            case LIBFPTR_FNDT_OFD_EXCHANGE_STATUS:
                Out(LIBFPTR_PARAM_DOCUMENTS_COUNT, R.OfdQueue.Count);
                Out(LIBFPTR_PARAM_DOCUMENT_NUMBER, R.OfdQueue.Count > 0 ? R.OfdQueue[0].Number : 0);
                Out(LIBFPTR_PARAM_DATE_TIME, R.OfdQueue.Count > 0 ? R.OfdQueue[0].At : default);
                Out(LIBFPTR_PARAM_LAST_SUCCESSFUL_OFD_CONNECTION_DATE_TIME, R.LastOfdConnection);
                return Ok();
            case LIBFPTR_FNDT_ERRORS:
                OutError(LIBFPTR_PARAM_NETWORK_ERROR, LIBFPTR_PARAM_NETWORK_ERROR_TEXT, R.NetworkError);
                OutError(LIBFPTR_PARAM_OFD_ERROR, LIBFPTR_PARAM_OFD_ERROR_TEXT, R.OfdError);
                OutError(LIBFPTR_PARAM_FN_ERROR, LIBFPTR_PARAM_FN_ERROR_TEXT, R.FnError);
                return Ok();
            case LIBFPTR_FNDT_ISM_EXCHANGE_STATUS:
                Out(LIBFPTR_PARAM_DOCUMENTS_COUNT, R.IsmUnsentCount);
                Out(LIBFPTR_PARAM_DATE_TIME, R.IsmFirstUnsentDateTime);
                return Ok();
            case LIBFPTR_FNDT_ISM_ERRORS:
                OutError(LIBFPTR_PARAM_NETWORK_ERROR, LIBFPTR_PARAM_NETWORK_ERROR_TEXT, R.IsmNetworkError);
                OutError(LIBFPTR_PARAM_OFD_ERROR, LIBFPTR_PARAM_OFD_ERROR_TEXT, R.IsmError);
                return Ok();
            case LIBFPTR_FNDT_MARKING_MODE_STATUS:
                Out(LIBFPTR_PARAM_MARKING_BLOCKED, R.MarkingBlocked);
                Out(LIBFPTR_PARAM_NOTICE_MEMORY_PERCENT, R.NoticeMemoryPercent);
                Out(LIBFPTR_PARAM_NOTICE_COUNT, R.IsmUnsentCount);
                return Ok();
            default:
                return Fail(LIBFPTR_ERROR_NOT_SUPPORTED, "Не поддерживается в данном режиме");
        }
    });

    /// <summary>Registers the cashier: tags 1021 (name) and 1203 (INN) set before the call.</summary>
    public int operatorLogin() => Run(() =>
    {
        R.OperatorName = In<string>(1021) ?? "";
        R.OperatorInn = In<string>(1203) ?? "";
        return Ok();
    });

    public int openShift() => Run(() =>
    {
        if (R.ShiftOpened) return R.ShiftExpired ? Fail(LIBFPTR_ERROR_SHIFT_EXPIRED, "Смена превысила 24 часа") : Fail(LIBFPTR_ERROR_DENIED_IN_OPENED_SHIFT, "Смена открыта - операция невозможна");
        if (PrinterFault() is { } fault) return fault;
        R.ShiftNumber++;
        R.ShiftOpened = true;
        R.ShiftOpenedAt = R.Now;
        Print(new PrintedDocument { Kind = "Отчёт об открытии смены", Number = ++R.LastDocumentNumber, ShiftNumber = R.ShiftNumber, Tags = Cashier() });
        return Ok();
    });

    /// <summary>Z-report (LIBFPTR_RT_CLOSE_SHIFT) or a copy of the last document (LIBFPTR_RT_LAST_DOCUMENT).</summary>
    public int report() => Run(() =>
    {
        if (PrinterFault() is { } fault) return fault;
        switch (In<int>(LIBFPTR_PARAM_REPORT_TYPE))
        {
            case LIBFPTR_RT_CLOSE_SHIFT:
                if (!R.ShiftOpened) return Fail(LIBFPTR_ERROR_DENIED_IN_CLOSED_SHIFT, "Смена закрыта - операция невозможна");
                var zeroSums = _input.TryGetValue(LIBFPTR_PARAM_PRINT_ZERO_SUMS, out var z) ? (bool)z : R.DeviceSettings[SimulatedRegister.ZeroSumsSetting] == "1";
                R.ShiftOpened = false;
                Print(new PrintedDocument { Kind = "Z-отчёт", Number = ++R.LastDocumentNumber, ShiftNumber = R.ShiftNumber, ZeroSumsPrinted = zeroSums, Tags = Cashier() });
                return Ok();
            case LIBFPTR_RT_LAST_DOCUMENT:
                var last = R.Journal.LastOrDefault(d => d.Kind != "Копия");
                if (last == null) return Fail(LIBFPTR_ERROR_NO_DOCUMENTS, "Документ не найден");
                R.Journal.Add(new PrintedDocument { Kind = "Копия", Number = last.Number, ShiftNumber = last.ShiftNumber, Total = last.Total, Tags = last.Tags });
                return Ok();
            default:
                return Fail(LIBFPTR_ERROR_NOT_SUPPORTED, "Не поддерживается в данном режиме");
        }
    });

    /// <summary>Opens a receipt of LIBFPTR_PARAM_RECEIPT_TYPE; the tag parameters set before (1173, 1178, 1179, …) go on it.</summary>
    public int openReceipt() => Run(() =>
    {
        if (_receipt != null) return Fail(LIBFPTR_ERROR_DENIED_IN_OPENED_RECEIPT, "Чек уже открыт");
        if (!R.ShiftOpened) return Fail(LIBFPTR_ERROR_DENIED_IN_CLOSED_SHIFT, "Смена закрыта - операция невозможна");
        if (R.ShiftExpired) return Fail(LIBFPTR_ERROR_SHIFT_EXPIRED, "Смена превысила 24 часа");
        if (PrinterFault() is { } fault) return fault;
        var tags = Cashier();
        foreach (var kv in _input.Where(kv => kv.Key is >= 1000 and < 2000))
            tags[kv.Key] = Convert.ToString(kv.Value is DateTime d ? d.ToString("dd.MM.yyyy") : kv.Value, CultureInfo.InvariantCulture) ?? "";
        // Every receipt opened here is labelled a correction receipt whatever type is set; the
        // real driver opens the type requested.
        _receipt = new PrintedDocument { Kind = "Чек коррекции", ReceiptType = In<int>(LIBFPTR_PARAM_RECEIPT_TYPE), Tags = tags };
        _paid = 0;
        return Ok();
    });

    public int registration() => Run(() =>
    {
        if (_receipt == null) return Fail(LIBFPTR_ERROR_DENIED_IN_CLOSED_RECEIPT, "Чек закрыт - операция невозможна");
        var price = (decimal)In<double>(LIBFPTR_PARAM_PRICE);
        var quantity = (decimal)In<double>(LIBFPTR_PARAM_QUANTITY);
        if (price < 0 || quantity <= 0) return Fail(LIBFPTR_ERROR_INVALID_PARAM, "Неверное значение параметра");
        _receipt.Items.Add((In<string>(LIBFPTR_PARAM_COMMODITY_NAME) ?? "", price, quantity, In<int>(LIBFPTR_PARAM_TAX_TYPE)));
        return Ok();
    });

    public int payment() => Run(() =>
    {
        if (_receipt == null) return Fail(LIBFPTR_ERROR_DENIED_IN_CLOSED_RECEIPT, "Чек закрыт - операция невозможна");
        var sum = (decimal)In<double>(LIBFPTR_PARAM_PAYMENT_SUM);
        _receipt.Payments.Add((In<int>(LIBFPTR_PARAM_PAYMENT_TYPE), sum));
        _paid += sum;
        return Ok();
    });

    public int closeReceipt() => Run(() =>
    {
        if (_receipt == null) return Fail(LIBFPTR_ERROR_DENIED_IN_CLOSED_RECEIPT, "Чек закрыт - операция невозможна");
        if (PrinterFault() is { } fault) return fault;
        var total = _receipt.Items.Sum(i => Math.Round(i.Price * i.Quantity, 2));
        if (_paid < total) return Fail(LIBFPTR_ERROR_NOT_ENOUGH_MONEY, "Не хватает наличности в кассе / сумма оплаты меньше суммы чека");
        var doc = _receipt;
        _receipt = null;
        Print(new PrintedDocument
        {
            Kind = doc.Kind, Number = ++R.LastDocumentNumber, ShiftNumber = R.ShiftNumber, ReceiptType = doc.ReceiptType,
            Total = total, Items = doc.Items, Payments = doc.Payments, Tags = doc.Tags
        });
        return Ok();
    });

    public int cancelReceipt() => Run(() =>
    {
        _receipt = null;
        return Ok();
    });

    public int readDeviceSetting() => Run(() =>
    {
        if (!R.DeviceSettings.TryGetValue(In<int>(LIBFPTR_PARAM_SETTING_ID), out var value))
            return Fail(LIBFPTR_ERROR_NOT_SUPPORTED, "Не поддерживается в данном режиме");
        Out(LIBFPTR_PARAM_SETTING_VALUE, value);
        return Ok();
    });

    /// <summary>Writes a device setting; a cliche line ends at its first '#' or line feed.</summary>
    public int writeDeviceSetting() => Run(() =>
    {
        var id = In<int>(LIBFPTR_PARAM_SETTING_ID);
        if (!R.DeviceSettings.ContainsKey(id)) return Fail(LIBFPTR_ERROR_NOT_SUPPORTED, "Не поддерживается в данном режиме");
        var value = Convert.ToString(_input.GetValueOrDefault(LIBFPTR_PARAM_SETTING_VALUE), CultureInfo.InvariantCulture) ?? "";
        if (id >= SimulatedRegister.ClicheFirstSetting && id < SimulatedRegister.ClicheFirstSetting + SimulatedRegister.ClicheLines)
        {
            var end = value.IndexOfAny(['#', '\n']);
            if (end >= 0) value = value[..end];
        }
        R.PendingSettings[id] = value;
        return Ok();
    });

    public int commitSettings() => Run(() =>
    {
        foreach (var kv in R.PendingSettings) R.DeviceSettings[kv.Key] = kv.Value;
        R.PendingSettings.Clear();
        return Ok();
    });

    public void Dispose() => _opened = false;

    // ---- the simulated register's rules ----

    private int Run(Func<int> operation)
    {
        _output.Clear();
        try
        {
            if (!_opened) return Fail(LIBFPTR_ERROR_CONNECTION_DISABLED, "Соединение не установлено");
            lock (R.Sync) return operation();
        }
        finally
        {
            _input.Clear();
        }
    }

    private int? PrinterFault()
    {
        if (!R.PaperPresent) return Fail(LIBFPTR_ERROR_NO_PAPER, "Нет бумаги");
        if (R.CoverOpened) return Fail(LIBFPTR_ERROR_COVER_OPENED, "Открыта крышка");
        return null;
    }

    private Dictionary<int, string> Cashier() => new() { [1021] = R.OperatorName, [1203] = R.OperatorInn };

    private static void Print(PrintedDocument doc)
    {
        R.Journal.Add(doc);
        R.OfdQueue.Add((doc.Number, R.Now));
    }

    private T? In<T>(int id) => _input.TryGetValue(id, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : default;

    private void Out(int id, object value) => _output[id] = value;

    private void OutError(int codeId, int textId, (int Code, string Text) error)
    {
        Out(codeId, error.Code);
        Out(textId, error.Text ?? "");
    }

    private int Ok()
    {
        _errorCode = LIBFPTR_OK;
        _errorText = "Ошибок нет";
        return 0;
    }

    private int Fail(int code, string text)
    {
        _errorCode = code;
        _errorText = text;
        return -1;
    }
}
