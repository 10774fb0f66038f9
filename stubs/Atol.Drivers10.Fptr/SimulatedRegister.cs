// Stand-in for the ATOL driver: the one simulated cash register that every Fptr instance talks
// to. Tests change its state (paper, cover, FN dates, clock, ...) through Current.
namespace Atol.Drivers10.Fptr;

public sealed class PrintedDocument
{
    public string Kind { get; init; } = "";
    public int Number { get; init; }
    public int ShiftNumber { get; init; }
    public int ReceiptType { get; init; }
    public decimal Total { get; init; }
    public bool ZeroSumsPrinted { get; init; }
    public List<(string Name, decimal Price, decimal Quantity, int Tax)> Items { get; init; } = new();
    public List<(int Type, decimal Sum)> Payments { get; init; } = new();
    public Dictionary<int, string> Tags { get; init; } = new();
}

public sealed class SimulatedRegister
{
    /// <summary>
    /// Every caller shares this one static register, so state set on it stays until Reset swaps in
    /// a new instance, while a real driver instance reads its state from the device it is connected
    /// to.
    /// </summary>
    public static SimulatedRegister Current { get; private set; } = new();

    /// <summary>A fresh register: registered, FN in fiscal mode, shift closed, paper in.</summary>
    public static SimulatedRegister Reset() => Current = new SimulatedRegister();

    /// <summary>Device setting: 1 = print zero sums in the Z-report.</summary>
    public const int ZeroSumsSetting = 1;
    /// <summary>Device settings holding the cliche lines 1–4.</summary>
    public const int ClicheFirstSetting = 11;
    public const int ClicheLines = 4;

    public object Sync { get; } = new();

    public string ModelName { get; set; } = "АТОЛ 30Ф";
    public string SerialNumber { get; set; } = "00106700123456";
    public string FnSerialNumber { get; set; } = "7380440700123456";
    public TimeSpan ClockOffset { get; set; }
    /// <summary>
    /// The clock is the host clock plus ClockOffset rather than a clock kept by the register, so
    /// changing the offset moves Now and, with it, ShiftExpired.
    /// </summary>
    public DateTime Now => DateTime.Now + ClockOffset;

    public bool PaperPresent { get; set; } = true;
    public bool PaperNearEnd { get; set; }
    public bool CoverOpened { get; set; }
    public bool Blocked { get; set; }
    public bool Fiscal { get; set; } = true;
    public bool FnPresent { get; set; } = true;
    public bool FnFiscal { get; set; } = true;
    public bool FnFromOtherKkt { get; set; }
    public bool PrinterConnectionLost { get; set; }
    public bool PrinterError { get; set; }
    public bool CutError { get; set; }
    public bool PrinterOverheat { get; set; }
    public bool RtcFault { get; set; }
    public bool NeedReboot { get; set; }

    public bool UseBattery { get; set; }
    public int BatteryCharge { get; set; } = 100;
    public double BatteryVoltage { get; set; } = 8.1;
    public bool BatteryCharging { get; set; }
    public double RtcBatteryVoltage { get; set; } = 3.0;
    public double PowerSupplyVoltage { get; set; } = 9.0;

    public bool SoftBound { get; set; }
    public bool SoftLocked { get; set; }
    public string SoftLockName { get; set; } = "";
    public int SoftLockDaysToCheck { get; set; }

    public int FnState { get; set; } = Constants.LIBFPTR_FNS_FISCAL_MODE;
    public int FnFlags { get; set; }
    public DateTime FnValidTo { get; set; } = DateTime.Today.AddDays(400);
    public int RegistrationsRemain { get; set; } = 11;
    public int FnDocumentsResource { get; set; } = 250000;
    public (int Code, string Text) NetworkError { get; set; }
    public (int Code, string Text) OfdError { get; set; }
    public (int Code, string Text) FnError { get; set; }
    public (int Code, string Text) IsmError { get; set; }
    public (int Code, string Text) IsmNetworkError { get; set; }
    public bool MarkingBlocked { get; set; }
    public int NoticeMemoryPercent { get; set; }
    public int IsmUnsentCount { get; set; }
    public DateTime IsmFirstUnsentDateTime { get; set; }
    public DateTime LastOfdConnection { get; set; } = DateTime.Now;

    /// <summary>Registration data by tag: 1037 РНМ, 1018 ИНН, 1048 организация, 1209 ФФД, …</summary>
    public Dictionary<int, string> Registration { get; } = new()
    {
        [1037] = "0000000001012345",
        [1018] = "7701234567",
        [1048] = "Общество с ограниченной ответственностью «Ромашка»",
        [1062] = "ОСН",
        [1209] = "1.2",
        [1189] = "1.2",
        [1190] = "1.2",
        [1017] = "7704211201",
        [1046] = "ООО «ОФД-Пример»",
        [1009] = "г. Москва, ул. Ленина, 1",
        [1187] = "Магазин",
        [1290] = "Да",
        [1207] = "Нет",
    };

    public Dictionary<int, string> DeviceSettings { get; } = new()
    {
        [ZeroSumsSetting] = "1",
        [ClicheFirstSetting] = "ООО «Ромашка»",
        [ClicheFirstSetting + 1] = "Добро пожаловать!",
        [ClicheFirstSetting + 2] = "",
        [ClicheFirstSetting + 3] = "",
    };

    /// <summary>Settings written but not yet committed (writeDeviceSetting before commitSettings).</summary>
    public Dictionary<int, string> PendingSettings { get; } = new();
    public Dictionary<string, string> DriverSettings { get; } = new();

    public bool ShiftOpened { get; set; }
    public int ShiftNumber { get; set; } = 41;
    public DateTime ShiftOpenedAt { get; set; }
    public bool ShiftExpired => ShiftOpened && Now - ShiftOpenedAt > TimeSpan.FromHours(24);

    public string OperatorName { get; set; } = "";
    public string OperatorInn { get; set; } = "";
    public int LastDocumentNumber { get; set; } = 1200;
    public List<PrintedDocument> Journal { get; } = new();
    /// <summary>Documents not yet sent to the OFD: number and time.</summary>
    public List<(int Number, DateTime At)> OfdQueue { get; } = new();
}
