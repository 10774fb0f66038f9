/*
 * Turns a device snapshot (KktSnapshot) plus the last driver error into an ordered list of
 * BlockReason entries, each with a severity, a message and a suggested action, and renders such a
 * list as plain text, as a spreadsheet cell value or as a diagnostic table. Analyze does the main
 * work: it runs a fixed sequence of independent checks and appends Blocking or Warning reasons in
 * check order, ending with the last driver error looked up in BlockingErrorActions. IsBlocked and
 * ToSheetValue take Analyze's output, so reasons are built first and then passed in. ToSheetValue
 * writes a timestamp line that StripTimestamp removes, so two cell values can be compared without
 * the update time. BuildDiagnostics reads the same snapshot on its own and reports raw field
 * values without judging them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvvoDex.Models;

namespace EvvoDex.Utils;

/// <summary>
/// Расшифровка состояния ККТ в понятные причины блокировки/ошибки + коды ошибок драйвера libfptr (расширенные описания).
/// </summary>
public static class KktBlockReasons
{
    // ---------- Коды ошибок драйвера, переводящие ККТ в блокировку ----------
    private static readonly Dictionary<int, string> BlockingErrorActions = new()
    {
        {  28, "Подтвердите дату/время на ККМ (режим ввода даты)." },
        {  32, "Повторите закрытие смены (Z-отчёт был прерван)." },
        {  34, "Перезагрузите ККМ и повторите операцию." },
        {  68, "Закройте смену (Z-отчёт)." },
        {  85, "Лимит перерегистраций исчерпан — нужна замена ФН." },
        {  89, "ККТ не зарегистрирована — требуется регистрация." },
        {  95, "Требуется общее гашение — обратитесь в поддержку КТО." },
        { 105, "Необходимы профилактические работы — обратитесь в поддержку КТО." },
        { 106, "Номера смен в ККТ и ФН не совпадают — обратитесь в поддержку КТО." },
        { 117, "Неверное состояние ФН — обратитесь в поддержку КТО." },
        { 118, "Неисправимая ошибка ФН — требуется замена ФН." },
        { 120, "Срок эксплуатации ФН закончен — требуется замена ФН." },
        { 121, "Архив ФН переполнен — требуется замена ФН." },
        { 136, "Ресурс ФН исчерпан — требуется замена ФН." },
        { 132, "Недостаточно питания — подключите ККМ к блоку питания / зарядите аккумулятор." },
        { 137, "Ресурс хранения документов ФН исчерпан — требуется замена ФН." },
        { 179, "Сбой часов ККМ — часто села батарейка часов; обратитесь в поддержку КТО." },
        { 180, "Сбой памяти ККМ — обратитесь в сервисный центр." },
        { 44,  "Вставьте новый рулон чековой ленты." },
        { 45,  "Закройте крышку принтера." },
        { 46,  "Нет связи с принтером — перезагрузите ККМ." },
        { 47,  "Механическая ошибка печати — перезагрузите ККМ, проверьте бумагу." },
        { 114, "Перегрев головки — дайте ККМ остыть." },
        { 150, "Ошибка отрезчика — уберите застрявшую бумагу." },
        { 140, "Документы не переданы в ОФД слишком долго — восстановите связь с ОФД и отправьте документы." },
        { 141, "Смена в ФН длится более 24 часов — закройте смену." },
        { 166, "ФН не найден — проверьте установку ФН." },
        { 173, "Повторите отчёт о регистрации (был прерван)." },
        { 174, "Повторите отчёт о закрытии ФН (был прерван)." },
        { 175, "Повторите открытие смены (было прервано)." },
        { 176, "Повторите отчёт о состоянии расчётов (был прерван)." },
        { 177, "Повторите закрытие чека (было прервано)." },
        { 188, "Перезагрузите ККМ (выключите и включите питание)." },
        { 198, "Синхронизируйте дату и время ККМ." },
        { 203, "Отмените текущий документ." },
        { 224, "Архив ФН закрыт — требуется замена ФН." },
        { 225, "Требуется регистрация/перерегистрация ККТ." },
        { 226, "Дождитесь окончания обновления ПО ККМ." },
        { 263, "Режим фискального регистратора выключен — обратитесь в поддержку КТО." },
        { 406, "Работа с маркировкой запрещена — проверьте параметры регистрации." },
        { 407, "Работа с маркировкой временно заблокирована — отправьте уведомления в ОФД/ИСМ." },
    };

    /// <summary>
    /// A code is treated as blocking only if it is a key of BlockingErrorActions, the same table
    /// Analyze uses to pick the action for the last driver error, so adding an entry there changes
    /// both.
    /// </summary>
    public static bool IsBlockingErrorCode(int code) => BlockingErrorActions.ContainsKey(code);

    // Пороги неотправки документов в ОФД (дни).
    // Дни неотправки ФД = порог блокировки фискального режима по регламенту ФНС.
    public const int OfdUnsentBlockDays = 30;          // ≥ — блокировка
    /// <summary>
    /// With the block threshold at 30, an age of 20 to 29 whole days gives a warning, 30 or more
    /// blocks, and below 20 nothing is reported.
    /// </summary>
    private const int OfdUnsentWarnDays = 20;          // ≥ — предупреждение (ещё 10 дней до блокировки)
    /// <summary>
    /// Inclusive: a charge of exactly 20% already counts as low, but only while the device runs on
    /// battery and can still print.
    /// </summary>
    private const int BatteryLowChargePercent = 20;    // % (≤ — низкий заряд аккумулятора)

    /// <summary>Ссылка на окно программы с плашкой блокировок.</summary>
    public const string WindowLink = "dorvilor://kkm-block";
    /// <summary>Значение ячейки «Статус Блокировки» в Google-таблице.</summary>
    public const string SheetStatusBlocked = "ЗАБЛОКИРОВАНА";
    /// <summary>
    /// ToSheetValue picks one of these three words for the first line of the cell: blocked beats
    /// warning, and warning beats OK.
    /// </summary>
    public const string SheetStatusWarning = "ПРЕДУПРЕЖДЕНИЕ";
    public const string SheetStatusOk = "ОК";
    /// <summary>
    /// The same prefix is used to write the timestamp line and to detect it in StripTimestamp, so
    /// both stay consistent only while both read this constant.
    /// </summary>
    private const string SheetTimestampPrefix = "Обновлено: ";

    /// <summary>
    /// Compared with strict less-than in Analyze and BuildDiagnostics, so exactly 2.5 V is not
    /// reported as low; zero or negative readings are skipped there as well.
    /// </summary>
    public const double RtcBatteryLowVoltage = 2.5;    // В (ниже — батарейка часов села)

    /// <summary>Подробный (верхний) список причин для владельца ККТ и публикации в гугл-таблицу.</summary>
    public static List<BlockReason> Analyze(KktSnapshot s, int lastErrorCode = 0, string? lastErrorText = null, DateTime? now = null)
    {
        // A null or disconnected snapshot returns an empty list, so nothing is judged from stale
        // fields; ToSheetValue would then report OK unless the snapshot's own IsBlocked flag is
        // true.
        var list = new List<BlockReason>();
        if (s == null || !s.IsConnected)
            return list;

        // The now parameter fixes the reference time for the expiry, OFD and ISM age checks; the
        // clock skew check instead uses the snapshot's own KktDateTimeReadAt.
        var t = now ?? DateTime.Now;

        // ---- Блокирующие ----
        if (s.FnCriticalError == true)
            list.Add(new(BlockSeverity.Blocking, "Критическая ошибка ФН", "ФН неисправен — требуется замена ФН."));
        // Only the not-yet-activated states (Initial, Configured) and the closed states
        // (PostFiscalMode, AccessArchive) add a reason; FiscalMode and any other value add nothing
        // here.
        switch (s.FnState)
        {
            case FnLifeState.Initial:
            case FnLifeState.Configured:
                list.Add(new(BlockSeverity.Blocking, "ФН не активирован — ККТ не зарегистрирована на этот ФН", "Выполните регистрацию/перерегистрацию ККТ."));
                break;
            case FnLifeState.PostFiscalMode:
            case FnLifeState.AccessArchive:
                list.Add(new(BlockSeverity.Blocking, "ФН закрыт (постфискальный режим / доступ к архиву)", "Установите и зарегистрируйте новый ФН."));
                break;
        }

        // With a known end date, the FN counts as expired only from the day after FnValidTo, so on
        // its last day it is still valid. Without a date, FnDaysLeft of 0 or less decides, and a
        // null FnDaysLeft means not expired.
        var expired = s.FnValidTo is { } vt0 ? vt0.Date < t.Date : (s.FnDaysLeft is <= 0);
        if (expired)
        {
            // The date suffix is added only when FnValidTo is known; an expiry found through
            // FnDaysLeft gets no date.
            var dateStr = s.FnValidTo is { } vt ? $" ({vt:dd.MM.yyyy})" : "";
            list.Add(new(BlockSeverity.Blocking, $"Истёк срок действия ФН{dateStr}", "Требуется замена ФН."));
        }
        if (s.FnMemoryOverflow == true)
            list.Add(new(BlockSeverity.Blocking, "Память (архив) ФН заполнена", "Требуется замена ФН."));
        // Both replacement warnings are suppressed once expiry is reported as blocking, and the
        // urgent one takes precedence over the under-30-days one, so at most one of them appears.
        if (!expired && s.FnNeedReplacement == true)
            list.Add(new(BlockSeverity.Warning, "Требуется срочная замена ФН (ресурс на исходе)", "Замените ФН в ближайшие дни."));
        else if (!expired && s.FnResourceExhausted == true)
            list.Add(new(BlockSeverity.Warning, "Ресурс ФН заканчивается (менее 30 дней)", "Запланируйте замену ФН."));

        // An unknown unsent count (null) counts as documents pending; only a count of zero or less
        // skips the check. First-unsent dates in the year 2000 or earlier are ignored.
        if (s.OfdFirstUnsentDateTime is { } firstUnsent && (s.OfdUnsentDocumentsCount ?? 1) > 0
            && firstUnsent.Year > 2000)
        {
            // Whole days rounded down: 30 days 5 hours gives 30 and blocks; 25 days gives a
            // warning that the FN locks in 5 days; a first-unsent time in the future gives a
            // negative value and nothing is added.
            var days = (int)Math.Floor((t - firstUnsent).TotalDays);
            var doc = s.OfdFirstUnsentDocumentNumber is { } n ? $" ФД №{n}" : "";
            if (days >= OfdUnsentBlockDays)
                list.Add(new(BlockSeverity.Blocking, $"Документы не передаются в ОФД {days} дн. (первый неотправленный{doc} от {firstUnsent:dd.MM.yyyy})",
                    "Восстановите интернет/связь с ОФД и проверьте договор с ОФД."));
            else if (days >= OfdUnsentWarnDays)
                list.Add(new(BlockSeverity.Warning, $"Документы не передаются в ОФД {days} дн. — через {OfdUnsentBlockDays - days} дн. ФН заблокируется",
                    "Восстановите интернет/связь с ОФД."));
        }
        if (s.FnOfdTimeout == true)
            list.Add(new(BlockSeverity.Warning, "Превышено время ожидания ответа от ОФД", "Проверьте интернет и настройки ОФД на ККМ."));
        // IsShiftExpired24h is a plain bool, so it is checked directly, unlike the nullable flags
        // compared with true.
        if (s.IsShiftExpired24h)
            list.Add(new(BlockSeverity.Blocking, "Смена открыта более 24 часов", "Закройте смену (Z-отчёт)."));
        // A zero code means no error for the FN, OFD and network codes; Describe falls back to the
        // bare code when the text is blank.
        if (s.FnErrorCode is { } fnErr && fnErr != 0)
            list.Add(new(BlockSeverity.Warning, "Ошибка ФН при обмене с ОФД: " + Describe(fnErr, s.FnErrorText)));
        if (s.OfdErrorCode is { } ofdErr && ofdErr != 0)
            list.Add(new(BlockSeverity.Warning, "Ошибка ОФД: " + Describe(ofdErr, s.OfdErrorText)));
        if (s.OfdNetworkErrorCode is { } netErr && netErr != 0)
            list.Add(new(BlockSeverity.Warning, "Ошибка сети при связи с ОФД: " + Describe(netErr, s.OfdNetworkErrorText)));
        // Each fatal error string becomes its own blocking reason. The action is chosen by
        // case-sensitive substring match, with the restart text tested before the clock text, so a
        // string containing both gets the restart action.
        foreach (var fatal in s.FatalErrors)
            list.Add(new(BlockSeverity.Blocking, "Фатальная ошибка ККТ: " + fatal,
                fatal.Contains("перезагрузка") ? "Выключите и включите ККМ." :
                fatal.Contains("часов") ? "Замените батарейку часов ККМ и установите дату/время — обратитесь в поддержку КТО." :
                "Обратитесь в поддержку КТО (сервисный центр)."));

        // A missing FN (FnPresent false) hides the wrong-FN check; FnInvalid is considered only
        // when presence is true or unknown, and it is skipped if a fatal error already names an FN
        // from another device.
        if (s.FnPresent == false)
            list.Add(new(BlockSeverity.Blocking, "ФН не обнаружен в ККМ", "Проверьте, установлен ли ФН и подключён ли шлейф."));
        else if (s.FnInvalid == true)
        {
            // Если фатальные ошибки уже сообщают о ФН из другой ККТ — не дублируем.
            if (!s.FatalErrors.Exists(f => f.Contains("ФН из другой")))
                list.Add(new(BlockSeverity.Blocking, "Установлен некорректный ФН (от другой ККТ)",
                    "Установите ФН, на который зарегистрирована эта ККТ."));
        }
        // FnFiscal false is reported only when KktFiscal is not false and the FN state is not
        // Initial or Configured, because those cases already produced a reason about registration
        // or activation above.
        if (s.KktFiscal == false)
            list.Add(new(BlockSeverity.Blocking, "ККТ не зарегистрирована", "Выполните регистрацию ККТ."));
        else if (s.FnFiscal == false && s.FnState is not (FnLifeState.Initial or FnLifeState.Configured))
            list.Add(new(BlockSeverity.Blocking, "ФН не фискализирован", "Выполните регистрацию/перерегистрацию с этим ФН."));

        // No paper is blocking and hides the near-end warning, so only one paper reason is ever
        // added.
        if (s.PaperPresent == false)
            list.Add(new(BlockSeverity.Blocking, "Нет бумаги", "Вставьте новый рулон чековой ленты."));
        else if (s.PaperNearEnd == true)
            list.Add(new(BlockSeverity.Warning, "Бумага скоро закончится", "Подготовьте новый рулон."));

        if (s.CoverOpened == true)
            list.Add(new(BlockSeverity.Blocking, "Открыта крышка принтера", "Закройте крышку до щелчка."));
        if (s.PrinterConnectionLost == true)
            list.Add(new(BlockSeverity.Blocking, "Нет связи с принтером чеков", "Перезагрузите ККМ; если не помогло — сервисный центр."));
        if (s.PrinterError == true)
            list.Add(new(BlockSeverity.Blocking, "Ошибка печатающего устройства", "Перезагрузите ККМ, проверьте бумагу и крышку."));
        if (s.CutError == true)
            list.Add(new(BlockSeverity.Blocking, "Ошибка отрезчика", "Откройте крышку, уберите застрявшую бумагу, закройте крышку."));
        if (s.PrinterOverheat == true)
            list.Add(new(BlockSeverity.Blocking, "Перегрев печатающей головки", "Дайте ККМ остыть 10–15 минут."));
        if (s.HasOpenDocument == true)
            list.Add(new(BlockSeverity.Warning, "В ККМ открыт незакрытый документ/чек", "Допробейте или отмените чек в кассовой программе."));

        // Both the device time and the moment it was read must be known; comparing against the
        // read moment, not now, keeps the delay between reading and analysis out of the skew.
        if (s.KktDateTime is { } kktTime && s.KktDateTimeReadAt is { } atTime)
        {
            // Positive skew means the device clock is ahead. For example, device 10:00 read at
            // 10:07 gives −7 minutes: at least 5 in absolute value, so a warning with "7 мин" and
            // the "lags behind" action.
            var skew = kktTime - atTime;
            if (Math.Abs(skew.TotalMinutes) >= 5)
                list.Add(new(BlockSeverity.Warning,
                    $"Часы ККМ расходятся с компьютером на {FormatSpan(skew)} (ККМ: {kktTime:dd.MM.yyyy HH:mm})",
                    skew.TotalMinutes < 0
                        ? "Часы ККМ отстают — проверьте батарейку часов и синхронизируйте время."
                        : "Часы ККМ спешат — синхронизируйте время (документ с датой раньше последнего ФД ФН не примет)."));
        }

        // Аккумулятор.
        if (s.UseBattery == true)
        {
            // Only when running on battery: inability to print blocks whatever the charge;
            // otherwise, including when CanPrintOnBattery is unknown, a known charge of 20% or
            // less gives a warning.
            if (s.CanPrintOnBattery == false)
                list.Add(new(BlockSeverity.Blocking, "Аккумулятор разряжен — ККМ не может печатать" + (s.BatteryCharge is { } bc0 ? $" (заряд {bc0}%)" : ""),
                    "Подключите ККМ к блоку питания."));
            else if (s.BatteryCharge is { } bc && bc <= BatteryLowChargePercent)
                list.Add(new(BlockSeverity.Warning, $"Низкий заряд аккумулятора ККМ: {bc}%", "Подключите ККМ к блоку питания."));
        }

        // Батарейка часов (RTC): при разряде после выключения ККМ сбиваются дата и время.
        if (s.RtcBatteryVoltage is { } rtc && rtc > 0 && rtc < RtcBatteryLowVoltage)
            list.Add(new(BlockSeverity.Warning, $"Села батарейка часов ККМ ({rtc:0.00} В)",
                "Замените батарейку часов — иначе после выключения ККМ собьются дата и время и ККМ заблокируется."));

        // Привязка к программе.
        if (s.SoftLocked == true)
            list.Add(new(BlockSeverity.Blocking, "ККТ заблокирована привязкой к программе" + (string.IsNullOrWhiteSpace(s.SoftLockName) ? "" : " «" + s.SoftLockName + "»"),
                "Запустите программу, к которой привязана ККТ, или снимите привязку (поддержка КТО)."));
        else if (s.SoftBound == true && s.SoftLockDaysToCheck is { } dtc && dtc <= 3)
            list.Add(new(BlockSeverity.Warning, $"ККТ привязана к программе{(string.IsNullOrWhiteSpace(s.SoftLockName) ? "" : " «" + s.SoftLockName + "»")} — проверка через {dtc} дн.",
                "Запустите эту программу, иначе ККТ заблокируется."));

        // ---- Предупреждения (не блокируют) ----
        if (s.FnDocumentsResource is { } docRes && docRes is >= 0 and < 1000 && !expired)
            list.Add(new(BlockSeverity.Warning, $"Память ФН почти заполнена: осталось ≈{docRes} документов", "Запланируйте замену ФН."));
        // The pattern matches only an actual zero; a null count adds nothing.
        if (s.FnRegistrationsRemain is 0)
            list.Add(new(BlockSeverity.Warning, "Исчерпан лимит перерегистраций ФН", "Следующая перерегистрация — только с новым ФН."));

        // Days left from 1 to 15 give a warning unless the FN has expired or the
        // urgent-replacement warning already covers it; the under-30-days resource warning can
        // still appear next to this one.
        if (!expired && s.FnDaysLeft is { } daysLeft && daysLeft > 0 && daysLeft <= 15 && s.FnNeedReplacement != true)
            list.Add(new(BlockSeverity.Warning, $"ФН закончится через {daysLeft} дн.", "Замените ФН заранее."));

        // Маркировка.
        if (s.MarkingBlocked == true || s.MarkingNoticeMemoryPercent == 100)
            list.Add(new(BlockSeverity.Blocking, "Работа с маркированным товаром заблокирована: переполнена память уведомлений ФН" +
                    (s.MarkingNoticeCount is { } nc && nc > 0 ? $" (неотправлено {nc})" : ""), "Восстановите интернет — уведомления должны уйти в ИСМ (ОФД)."));
        else if (s.MarkingNoticeMemoryPercent is { } memPct && memPct >= 80)
            list.Add(new(BlockSeverity.Warning, $"Память уведомлений о маркировке заполнена более чем на {memPct}%", "Проверьте интернет — уведомления не уходят в ИСМ."));
        // All parts must hold: unsent count above zero, first-unsent date after 2000, and an age
        // of at least one whole day after rounding down, which is bound to ism for the message; 23
        // hours adds nothing.
        if (s.IsmUnsentCount is { } ismUnsent && ismUnsent > 0 && s.IsmFirstUnsentDateTime is { } ismFirst && ismFirst.Year > 2000
            && (t - ismFirst).TotalDays is { } ismDays && (int)Math.Floor(ismDays) is >= 1 and var ism)
            list.Add(new(BlockSeverity.Warning, $"Уведомления о маркировке не передаются в ИСМ {ism} дн. (неотправлено {ismUnsent})",
                "Проверьте интернет и настройки ИСМ на ККМ."));
        if (s.IsmErrorCode is { } ismErr && ismErr != 0)
            list.Add(new(BlockSeverity.Warning, "Ошибка ИСМ: " + Describe(ismErr, s.IsmErrorText)));
        if (s.IsmNetworkErrorCode is { } ismNet && ismNet != 0)
            list.Add(new(BlockSeverity.Warning, "Ошибка сети при связи с ИСМ: " + Describe(ismNet, s.IsmNetworkErrorText)));

        // Блокирующая ошибка последней команды драйвера (кроме случаев, когда её причина уже устранена).
        var causedByLast = lastErrorCode switch
        {
            44  => s.PaperPresent == true,
            45  => s.CoverOpened == false,
            46  => s.PrinterConnectionLost == false,
            114 => s.PrinterOverheat == false,
            150 => s.CutError == false,
            68  or 141 => !s.IsShiftExpired24h,
            _ => false,
        };
        // causedByLast is true when the snapshot shows the condition behind the last code has
        // cleared (for example code 44 with paper present), and then the code is skipped; codes
        // not in the switch are never skipped. Only codes found in BlockingErrorActions are
        // reported.
        if (lastErrorCode != 0 && !causedByLast && BlockingErrorActions.TryGetValue(lastErrorCode, out var lastAction))
            list.Add(new(BlockSeverity.Blocking, LibFptrErrors.Format(lastErrorCode, lastErrorText), lastAction));

        // The generic reason is added only when the device's own blocked flag is set and no
        // earlier check found a blocking cause, so it never appears next to a specific one.
        if (s.IsBlocked == true && !list.Any(r => r.Severity == BlockSeverity.Blocking))
            list.Add(new(BlockSeverity.Blocking, "ККТ заблокирована из-за ошибок (причину ККТ не сообщила)",
                "Распечатайте отчёт о состоянии расчётов / диагностику и обратитесь в поддержку КТО."));

        // Reasons stay in check order, with blocking and warnings mixed; ToText and ToSheetValue
        // print them in that same order.
        return list;
    }

    /// <summary>ККТ неработоспособна: блокировка из регистра статуса или хотя бы одна блокирующая причина.</summary>
    public static bool IsBlocked(KktSnapshot s, IEnumerable<BlockReason> reasons)
        => s.IsBlocked == true || reasons.Any(r => r.Severity == BlockSeverity.Blocking);

    /// <summary>Список причин в один блок текста (как в подсказке/маркдауне).</summary>
    public static string ToText(IEnumerable<BlockReason> reasons)
        => string.Join(Environment.NewLine, reasons.Select(r => "• " + r.Text + (string.IsNullOrWhiteSpace(r.Action) ? "" : " → " + r.Action)));

    /// <summary>Значение ячейки «Статус Блокировки» в гугл-таблице: первая строка — статус, вторая — «Обновлено: время», далее — причины.</summary>
    public static string ToSheetValue(KktSnapshot s, IReadOnlyCollection<BlockReason> reasons, DateTime? now = null)
    {
        // For example, a single warning-level reason with the device flag not set gives WARNING;
        // an empty list gives OK; any blocking reason or the device flag gives BLOCKED.
        var status = IsBlocked(s, reasons) ? SheetStatusBlocked : (reasons.Count > 0 ? SheetStatusWarning : SheetStatusOk);
        var lines = new List<string> { status };
        // Local time unless now is given, as the second line, so StripTimestamp can drop it and
        // leave the status and reasons.
        lines.Add(SheetTimestampPrefix + (now ?? DateTime.Now).ToString("dd.MM.yyyy HH:mm"));
        lines.AddRange(reasons.Select(r => (r.Severity == BlockSeverity.Blocking ? "✖ " : "⚠ ") + r.Text +
                                           (string.IsNullOrWhiteSpace(r.Action) ? "" : " → " + r.Action)));
        // Lines are joined with '\n' rather than Environment.NewLine because StripTimestamp splits
        // on '\n'; a different separator would break timestamp removal.
        return string.Join("\n", lines);
    }

    /// <summary>Убирает строки-метки «Обновлено: …» (для сравнения значений без учёта времени).</summary>
    public static string StripTimestamp(string? sheetValue)
        => sheetValue is null ? string.Empty : string.Join("\n", sheetValue.Split('\n').Where(l => !l.StartsWith(SheetTimestampPrefix, StringComparison.Ordinal)));

    /// <summary>Сырые полезные поля для диагностики (расшифровка статуса/флагов + состояние ФН/ОФД).</summary>
    public static List<KeyValuePair<string, string>> BuildDiagnostics(KktSnapshot s, int lastErrorCode = 0, string? lastErrorText = null)
    {
        // Three-way output: null shows "нет данных" so a missing reading is not confused with a
        // false flag.
        string B(bool? b) => b is null ? "нет данных" : (b.Value ? "ДА" : "нет");
        // Null dates and dates in the year 2000 or earlier show as a dash, the same cutoff Analyze
        // uses to ignore unsent-document dates.
        string D(DateTime? d) => d is null || d.Value.Year <= 2000 ? "—" : d.Value.ToString("dd.MM.yyyy HH:mm");
        string fsText = s.FnState switch
        {
            FnLifeState.Initial => "настройка ФН",
            FnLifeState.Configured => "готовность к активации",
            FnLifeState.FiscalMode => "фискальный режим (норма)",
            FnLifeState.PostFiscalMode => "постфискальный режим (ФН закрыт)",
            FnLifeState.AccessArchive => "доступ к архиву (ФН закрыт)",
            _ => "нет данных",
        };

        // Label/value pairs in fixed display order; a list is used instead of a dictionary to keep
        // that order. The marking memory row shows 0 as "менее 50%", 100 as full and other values
        // as "более N%"; the battery row falls back to a stationary-model note only when both
        // charge and battery use are null.
        var d = new List<KeyValuePair<string, string>>
        {
            new("ККТ заблокирована (DT_STATUS)", B(s.IsBlocked)),
            new("Модель / заводской №", $"{s.ModelName} / {s.SerialNumber}"),
            new("РНМ", s.KktRegNumber),
            new("Номер ФН", s.FnNumber),
            new("Состояние ФН", fsText),
            new("Флаги ФН (байт)", s.FnFlags is { } f ? $"0x{f:X2}" : "нет данных"),
            new("Критическая ошибка ФН", B(s.FnCriticalError)),
            new("Память ФН заполнена", B(s.FnMemoryOverflow)),
            new("Срочная замена ФН", B(s.FnNeedReplacement)),
            new("Ресурс ФН < 30 дней", B(s.FnResourceExhausted)),
            new("Таймаут ответа ОФД", B(s.FnOfdTimeout)),
            new("Срок действия ФН", s.FnValidTo is { } vd ? vd.ToString("dd.MM.yyyy") : "—"),
            new("Осталось дней ФН", s.FnDaysLeft?.ToString() ?? "—"),
            new("Смена", s.IsShiftExpired24h ? s.ShiftText + " — более 24 ч" : s.ShiftText),
            new("Неотправлено в ОФД", s.OfdUnsentDocumentsCount?.ToString() ?? "—"),
            new("Первый неотправленный", s.OfdFirstUnsentDocumentNumber is { } n
                ? $"ФД №{n} от {D(s.OfdFirstUnsentDateTime)}" : D(s.OfdFirstUnsentDateTime)),
            new("Последняя связь с ОФД", D(s.OfdLastSuccessfulConnection)),
            new("Ошибка сети", FormatErrorCode(s.OfdNetworkErrorCode, s.OfdNetworkErrorText)),
            new("Ошибка ОФД", FormatErrorCode(s.OfdErrorCode, s.OfdErrorText)),
            new("Ошибка ФН", FormatErrorCode(s.FnErrorCode, s.FnErrorText)),
            new("Последняя ошибка драйвера", lastErrorCode != 0 ? LibFptrErrors.Format(lastErrorCode, lastErrorText) : "нет"),
            new("ККТ зарегистрирована", B(s.KktFiscal)),
            new("ФН обнаружен / фискализирован", $"{B(s.FnPresent)} / {B(s.FnFiscal)}"),
            new("ФН из другой ККТ", B(s.FnInvalid)),
            new("Фатальные ошибки ККТ", s.FatalErrors.Count > 0 ? string.Join("; ", s.FatalErrors) : "нет"),
            new("Бумага есть / скоро кончится", $"{B(s.PaperPresent)} / {B(s.PaperNearEnd)}"),
            new("Крышка открыта", B(s.CoverOpened)),
            new("Принтер: нет связи / ошибка", $"{B(s.PrinterConnectionLost)} / {B(s.PrinterError)}"),
            new("Отрезчик: ошибка / перегрев", $"{B(s.CutError)} / {B(s.PrinterOverheat)}"),
            new("Открыт документ", B(s.HasOpenDocument)),
            new("Часы ККМ", s.KktDateTime is { } kt ? kt.ToString("dd.MM.yyyy HH:mm:ss") : "—"),
            new("Батарейка часов", s.RtcBatteryVoltage is { } rv
                ? $"{rv:0.00} В" + (rv > 0 && rv < RtcBatteryLowVoltage ? " — СЕЛА" : "") : "нет данных"),
            new("Аккумулятор", s.BatteryCharge is not null || s.UseBattery is not null
                ? $"{(s.BatteryCharge is { } bc ? bc.ToString() + "%" : "—")}"
                  + (s.BatteryVoltage is { } bv ? $", {bv:0.00} В" : "")
                  + (s.UseBattery == true ? ", работает от аккумулятора" : ", от сети")
                  + (s.BatteryCharging == true ? ", заряжается" : "")
                  + (s.CanPrintOnBattery == false ? ", печать НЕВОЗМОЖНА" : "")
                : "нет (стационарная модель)"),
            new("Блок питания", s.PowerSupplyVoltage is { } psv ? $"{psv:0.00} В" : "нет данных"),
            new("Привязка к ПО", s.SoftBound != true ? (s.SoftBound == false ? "нет" : "нет данных")
                : (string.IsNullOrWhiteSpace(s.SoftLockName) ? "да" : s.SoftLockName)
                  + (s.SoftLocked == true ? " — ЗАБЛОКИРОВАНА" : "")
                  + (s.SoftLockDaysToCheck is { } dtc ? $", проверка через {dtc} дн." : "")),
            new("Ресурс ФН (документов)", s.FnDocumentsResource?.ToString() ?? "—"),
            new("Осталось перерегистраций", s.FnRegistrationsRemain?.ToString() ?? "—"),
            new("Маркировка: блокировка", B(s.MarkingBlocked)),
            new("Память уведомлений КМ", s.MarkingNoticeMemoryPercent is null ? "—"
                : s.MarkingNoticeMemoryPercent == 0 ? "менее 50%"
                : s.MarkingNoticeMemoryPercent == 100 ? "ЗАПОЛНЕНА" : $"более {s.MarkingNoticeMemoryPercent}%"),
            new("Неотправлено в ИСМ", s.IsmUnsentCount is null ? "—"
                : $"{s.IsmUnsentCount}" + (s.IsmFirstUnsentDateTime is not null ? $" (с {D(s.IsmFirstUnsentDateTime)})" : "")),
            new("Ошибка ИСМ", FormatErrorCode(s.IsmErrorCode, s.IsmErrorText)),
        };
        return d;
    }

    /// <summary>
    /// Formats only the size of a span; the caller supplies the sign through its wording.
    /// </summary>
    private static string FormatSpan(TimeSpan d)
    {
        // Duration drops the sign, so a −7 minute skew is formatted the same as +7.
        var td = d.Duration();
        // Larger units cut off the smaller ones: 1 day 3 h 20 min gives "1 дн. 3 ч", 2 h 5 min
        // gives "2 ч 5 мин", 7 min 40 s gives "7 мин"; values are truncated, not rounded.
        return td.TotalDays >= 1 ? $"{(int)td.TotalDays} дн. {td.Hours} ч" : td.TotalHours >= 1 ? $"{(int)td.TotalHours} ч {td.Minutes} мин" : $"{(int)td.TotalMinutes} мин";
    }

    /// <summary>
    /// Puts the trimmed text first with the code in brackets, for example code 5 and " нет связи "
    /// give "нет связи (код 5)"; blank text gives "код 5".
    /// </summary>
    private static string Describe(int code, string? text) => string.IsNullOrWhiteSpace(text) ? $"код {code}" : $"{text.Trim()} (код {code})";

    /// <summary>
    /// Diagnostics form: null or zero gives "нет", otherwise "code: text" with a dash for blank
    /// text, so a code is never shown without its number.
    /// </summary>
    internal static string FormatErrorCode(int? code, string? text) => code is { } c and not 0 ? $"{c}: {(string.IsNullOrWhiteSpace(text) ? "—" : text.Trim())}" : "нет";
}
