using System.Net;
using System.Net.Sockets;
using Atol.Drivers10.Fptr;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Utils;
using Xunit;

namespace EvvoDex.Tests;

public sealed class KktFacadeTests : IDisposable
{
    private readonly SimulatedRegister _register = SimulatedRegister.Reset();
    private readonly KktFacade _kkt = new();
    private readonly List<string> _log = new();

    public void Dispose() => _kkt.Dispose();

    private void Log(string line) => _log.Add(line);

    [Fact]
    public async Task ConnectUsb_ReadsDeviceAndSavesMode()
    {
        var snap = await _kkt.ConnectAsync(Log);

        Assert.True(snap.IsConnected);
        Assert.Equal("АТОЛ 30Ф", snap.ModelName);
        Assert.Equal(_register.SerialNumber, snap.SerialNumber);
        Assert.Equal("0000000001012345", snap.KktRegNumber);
        Assert.Equal("1.2", snap.FfdNumber);
        Assert.True(snap.IsFfd12OrHigher);
        Assert.Equal("ЗАКРЫТА", snap.ShiftText);
        Assert.Equal("USB", new AppSettingsStore("EvvoDex").Load().LastConnectionMode);
    }

    [Fact]
    public async Task ConnectByIp_ConnectsToListener_AndFailsWhenNothingListens()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        var snap = await _kkt.ConnectByIpAsync(Log, "127.0.0.1", port);
        Assert.True(snap.IsConnected);
        Assert.Equal($"TCP 127.0.0.1:{port}", snap.ComPort);
        var settings = new AppSettingsStore("EvvoDex").Load();
        Assert.Equal(("IP", "127.0.0.1", port), (settings.LastConnectionMode, settings.LastIpAddress, settings.LastIpPort));

        listener.Stop();
        _kkt.Disconnect(Log);
        var failed = await _kkt.ConnectByIpAsync(Log, "127.0.0.1", port);
        Assert.False(failed.IsConnected);
        Assert.Contains($"127.0.0.1:{port}", failed.StatusText);
        Assert.NotEqual(0, _kkt.Service.LastErrorCode);
    }

    [Fact]
    public async Task OpenAndCloseShift_WithOperatorInn_PrintsZReport()
    {
        InnRuntimeStore.SetAndSave("500100732259", Log);
        await _kkt.ConnectAsync(Log);
        var number = _register.ShiftNumber;

        var opened = await _kkt.OpenShiftIfClosedAsync(Log);
        Assert.Equal("ОТКРЫТА", opened.ShiftText);
        Assert.Equal("500100732259", _register.Journal.Last().Tags[1203]);

        var closed = await _kkt.CloseShiftAndRefreshAsync(Log, false);
        Assert.Equal("ЗАКРЫТА", closed.ShiftText);
        Assert.Equal(number + 1, closed.ShiftNumber);
        var z = _register.Journal.Last();
        Assert.Equal(("Z-отчёт", number + 1, false), (z.Kind, z.ShiftNumber, z.ZeroSumsPrinted));
    }

    [Fact]
    public async Task ShiftOver24Hours_IsExpiredAndBlocksOperations()
    {
        await _kkt.ConnectAsync(Log);
        await _kkt.OpenShiftIfClosedAsync(Log);
        _register.ClockOffset = TimeSpan.FromHours(25);

        var snap = await _kkt.RefreshShiftAsync(Log);
        Assert.True(snap.IsShiftExpired24h);
        Assert.Equal("ОТКРЫТА", snap.ShiftText);

        Assert.False(await _kkt.PrintCorrectionReceiptAsync(Request(CorrectionReceiptType.Income), Log));
        Assert.Equal(68, _kkt.Service.LastErrorCode);
        Assert.Contains(KktBlockReasons.Analyze(snap, 68), r => r.Text == "Смена открыта более 24 часов");

        Assert.Equal("ЗАКРЫТА", (await _kkt.CloseShiftAndRefreshAsync(Log, false)).ShiftText);
    }

    [Fact]
    public async Task PrintLastDocumentCopy_PrintsCopyOfLastDocument()
    {
        await _kkt.ConnectAsync(Log);
        Assert.False(await _kkt.PrintLastDocumentCopyAsync(Log));
        await _kkt.OpenShiftIfClosedAsync(Log);

        Assert.True(await _kkt.PrintLastDocumentCopyAsync(Log));
        var copy = _register.Journal.Last();
        Assert.Equal(("Копия", _register.LastDocumentNumber), (copy.Kind, copy.Number));
    }

    [Fact]
    public async Task CorrectionReceipt_RegistersItemsSumAndTags()
    {
        await _kkt.ConnectAsync(Log);
        await _kkt.OpenShiftIfClosedAsync(Log);

        Assert.True(await _kkt.PrintCorrectionReceiptAsync(Request(CorrectionReceiptType.ReturnIncome), Log));

        var doc = _register.Journal.Last();
        Assert.Equal(Constants.LIBFPTR_RT_SELL_RETURN_CORRECTION, doc.ReceiptType);
        Assert.Equal(408m, doc.Total);
        Assert.Equal(2, doc.Items.Count);
        Assert.Equal((Constants.LIBFPTR_PT_ELECTRONICALLY, 408m), Assert.Single(doc.Payments));
        Assert.Equal("1", doc.Tags[1173]);
        Assert.Equal("05.02.2026", doc.Tags[1178]);
        Assert.Equal("ПР-15/26", doc.Tags[1179]);
        Assert.Equal(("Иванова А. А.", "7701234567"), (doc.Tags[1021], doc.Tags[1203]));
        Assert.Equal(0, _kkt.Service.LastErrorCode);
    }

    [Fact]
    public async Task KktChecks_WriteToiletCodeZeroSumsAnd2108_ConfirmedByReadingBack()
    {
        await _kkt.ConnectAsync(Log);
        var lastLine = KktChecks.ClicheFirstSettingId + KktChecks.ClicheLineCount - 1;

        var written = KktChecks.TryWriteToiletCodeToCliche(_kkt.Service, "4321", "#", Log);
        Assert.Equal(KktChecks.ToiletCodeWriteResult.Written, written.State);
        Assert.Equal("4321", _register.DeviceSettings[lastLine]);
        Assert.Equal(KktChecks.ToiletCodeWriteResult.Effective, KktChecks.TryWriteToiletCodeToCliche(_kkt.Service, "4321", "\n", Log).State);

        Assert.Equal(KktChecks.ZeroSumsDisableResult.Disabled, KktChecks.TryDisableZeroSumsPrinting(_kkt.Service, Log));
        Assert.Equal(KktChecks.ZeroSumsDisableResult.AlreadyDisabled, KktChecks.TryDisableZeroSumsPrinting(_kkt.Service, Log));

        Assert.True(KktChecks.TryEnableAutoMeasurementUnitInDriver(_kkt.Service, Log));
        Assert.Equal("1", _register.DriverSettings[Constants.LIBFPTR_SETTING_AUTO_MEASUREMENT_UNIT]);
    }

    [Fact]
    public async Task KktChecks_WithoutCliche_NotSupported_WithoutConnection_Failed()
    {
        Assert.Equal(KktChecks.ToiletCodeWriteResult.Failed, KktChecks.TryWriteToiletCodeToCliche(_kkt.Service, "1", "", Log).State);
        await _kkt.ConnectAsync(Log);
        _register.DeviceSettings.Remove(KktChecks.ClicheFirstSettingId);
        _register.DeviceSettings.Remove(KktChecks.ZeroSumsSettingId);

        Assert.Equal(KktChecks.ToiletCodeWriteResult.NotSupported, KktChecks.TryWriteToiletCodeToCliche(_kkt.Service, "1", "", Log).State);
        Assert.Equal(KktChecks.ZeroSumsDisableResult.NotSupported, KktChecks.TryDisableZeroSumsPrinting(_kkt.Service, Log));
    }

    [Fact]
    public async Task PaperOutAndCoverOpen_BlockTheRegister_WithNoticesBlockingFirst()
    {
        await _kkt.ConnectAsync(Log);
        await _kkt.OpenShiftIfClosedAsync(Log);
        _register.FnValidTo = DateTime.Today.AddDays(10);
        _register.PaperPresent = false;
        _register.CoverOpened = true;
        Assert.False(await _kkt.PrintLastDocumentCopyAsync(Log));

        var snap = await _kkt.RefreshShiftAsync(Log);
        var health = new KktHealthService().ReadHealth(snap, false, _kkt.Service.LastErrorCode, _kkt.Service.LastErrorText);

        Assert.True(health.IsBlocked);
        Assert.Contains(health.BlockReasons, r => r.Text == "Нет бумаги");
        Assert.Contains(health.BlockReasons, r => r.Text == "Открыта крышка принтера");
        var notices = new NoticeBuilder("https://fn-shop.test/fn").Build(health).ToList();
        Assert.Equal(health.BlockReasons.Count, notices.Count);
        Assert.Equal(BlockSeverity.Blocking, notices[0].Severity);
        Assert.Equal(BlockSeverity.Warning, notices[^1].Severity);
        var fn = Assert.Single(notices, n => n.Text == "ФН закончится через 10 дн.");
        Assert.Equal("https://fn-shop.test/fn", fn.LinkUrl);
        Assert.Null(notices.Single(n => n.Text == "Нет бумаги").LinkUrl);
    }

    private static CorrectionReceiptRequest Request(CorrectionReceiptType type) => new()
    {
        ReceiptType = type,
        Cause = CorrectionCause.ByOrder,
        BaseDate = new DateTime(2026, 2, 5),
        BaseNumber = "ПР-15/26",
        Description = "Коррекция",
        PaymentType = CorrectionPaymentType.Electronic,
        CashierName = "Иванова А. А.",
        CashierInn = "7701234567",
        IsFfd12OrHigher = true,
        Items =
        {
            new() { Name = "Добобоны", Quantity = 1, Price = 239, Vat = CorrectionVat.Vat5 },
            new() { Name = "Пирожное", Quantity = 1, Price = 169, Vat = CorrectionVat.Vat7 }
        }
    };
}
