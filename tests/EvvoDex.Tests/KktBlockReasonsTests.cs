using EvvoDex.Models;
using EvvoDex.Utils;
using Xunit;

namespace EvvoDex.Tests;

public class KktBlockReasonsTests
{
    private static readonly DateTime Now = new(2026, 12, 13, 12, 0, 0);

    private static KktSnapshot Healthy() => new()
    {
        IsConnected = true, ModelName = "АТОЛ 30Ф", SerialNumber = "00112233", KktRegNumber = "0000000001012345",
        FnState = FnLifeState.FiscalMode, FnValidTo = Now.AddDays(300), FnDaysLeft = 300,
        PaperPresent = true, CoverOpened = false, IsBlocked = false, ShiftText = "ЗАКРЫТА"
    };

    [Fact]
    public void Analyze_ReportsBlockingAndWarnings_AndSheetValueIgnoresTimestamp()
    {
        var s = Healthy();
        s.PaperPresent = false;
        s.PaperNearEnd = true;
        s.FnDaysLeft = 10;
        s.FnValidTo = Now.AddDays(10);

        var reasons = KktBlockReasons.Analyze(s, now: Now);

        Assert.Contains(reasons, r => r.Severity == BlockSeverity.Blocking && r.Text == "Нет бумаги");
        Assert.Contains(reasons, r => r.Severity == BlockSeverity.Warning && r.Text == "ФН закончится через 10 дн.");
        Assert.DoesNotContain(reasons, r => r.Text.StartsWith("Бумага скоро"));
        Assert.True(KktBlockReasons.IsBlocked(s, reasons));

        var first = KktBlockReasons.ToSheetValue(s, reasons, Now);
        var later = KktBlockReasons.ToSheetValue(s, reasons, Now.AddHours(3));
        Assert.StartsWith(KktBlockReasons.SheetStatusBlocked + "\nОбновлено: 13.12.2026 12:00\n✖ Нет бумаги", first);
        Assert.NotEqual(first, later);
        Assert.Equal(KktBlockReasons.StripTimestamp(first), KktBlockReasons.StripTimestamp(later));
        Assert.Equal(KktBlockReasons.SheetStatusOk, KktBlockReasons.ToSheetValue(Healthy(), [], Now).Split('\n')[0]);
    }

    [Theory]
    [InlineData(19, null)]
    [InlineData(20, BlockSeverity.Warning)]
    [InlineData(30, BlockSeverity.Blocking)]
    public void OfdUnsentDays_ThresholdsGiveNoneWarningBlocking(int days, BlockSeverity? expected)
    {
        var s = Healthy();
        s.OfdUnsentDocumentsCount = 3;
        s.OfdFirstUnsentDateTime = Now.AddDays(-days).AddMinutes(-1);

        var ofd = KktBlockReasons.Analyze(s, now: Now).Where(r => r.Text.Contains("ОФД")).ToList();

        if (expected is null) Assert.Empty(ofd);
        else Assert.Equal(expected, Assert.Single(ofd).Severity);
    }

    [Fact]
    public void FnExpiry_ByValidToDate_OverridesDaysLeft()
    {
        var s = Healthy();
        s.FnValidTo = Now.Date.AddDays(-1);
        s.FnDaysLeft = 5;
        Assert.Contains(KktBlockReasons.Analyze(s, now: Now), r => r.Severity == BlockSeverity.Blocking && r.Text.StartsWith("Истёк срок действия ФН (12.12.2026)"));

        s.FnValidTo = Now.Date;
        s.FnDaysLeft = 0;
        Assert.DoesNotContain(KktBlockReasons.Analyze(s, now: Now), r => r.Text.StartsWith("Истёк срок"));

        s.FnValidTo = null;
        Assert.Contains(KktBlockReasons.Analyze(s, now: Now), r => r.Text == "Истёк срок действия ФН");
    }

    [Fact]
    public void LastDriverError_DroppedWhenSnapshotShowsCauseCleared()
    {
        var s = Healthy();
        Assert.DoesNotContain(KktBlockReasons.Analyze(s, 44, "no paper", Now), r => r.Text.Contains("код 44"));

        s.PaperPresent = null;
        var line = Assert.Single(KktBlockReasons.Analyze(s, 44, "no paper", Now));
        Assert.Equal("Нет бумаги (код 44)", line.Text);
        Assert.Equal(BlockSeverity.Blocking, line.Severity);
    }

    [Fact]
    public void StatusBlocked_WithNoOtherReason_AddsFallbackLine()
    {
        var s = Healthy();
        s.IsBlocked = true;
        var reasons = KktBlockReasons.Analyze(s, now: Now);
        Assert.StartsWith("ККТ заблокирована из-за ошибок", Assert.Single(reasons).Text);

        s.CoverOpened = true;
        Assert.DoesNotContain(KktBlockReasons.Analyze(s, now: Now), r => r.Text.StartsWith("ККТ заблокирована из-за"));
    }

    [Fact]
    public void Diagnostics_ShowUnreadFlagAsNoData()
    {
        var s = Healthy();
        s.CoverOpened = null;
        s.IsBlocked = false;
        var d = KktBlockReasons.BuildDiagnostics(s).ToDictionary(kv => kv.Key, kv => kv.Value);
        Assert.Equal("нет данных", d["Крышка открыта"]);
        Assert.Equal("нет", d["ККТ заблокирована (DT_STATUS)"]);
    }
}
