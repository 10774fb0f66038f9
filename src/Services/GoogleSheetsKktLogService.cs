/*
 * Keeps a cloud record of each cash register in a Google Sheets spreadsheet through the v4 values
 * endpoints, authenticated with a service-account key copied into the app-data folder. Configure
 * must enable the service and set a spreadsheet ID, and the key file must exist, before any public
 * sheet method acts. Otherwise IsReady logs the reason and the method returns null or nothing.
 * FindOrCreateByRnmAsync finds or appends a register's row, RereadActivationAsync reads the admin
 * columns back, UpdateDeviceDataIfChangedAsync rewrites only changed device cells, and
 * SyncCorrectionStatsToLogAsync inserts or updates monthly statistics on the second worksheet.
 * Every request goes through SendAsync, which adds a bearer token and throws on a failed status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using EvvoDex.Models;
using EvvoDex.Utils;
using Google.Apis.Auth.OAuth2;

namespace EvvoDex.Services;

/// <summary>Строка ККТ в облачной таблице: активация и подписка (колонки H–K заполняет администратор).</summary>
public sealed class SheetRowData
{
    /// <summary>
    /// One-based sheet row, as used in A1 ranges.
    /// </summary>
    public int SheetRow { get; init; }
    public string LicenseKey { get; init; } = "";
    public string Activation { get; init; } = "";
    public string Subscription { get; init; } = "";
    public string SubscriptionEndDate { get; init; } = "";
    /// <summary>
    /// True when column L says "Да", or when the PC clock is more than five minutes behind the
    /// row's last update time.
    /// </summary>
    public bool ClockTampered { get; init; }
}

/// <summary>
/// Облачный журнал ККТ в Google Sheets (REST v4: values.get / update / append) под сервисным
/// аккаунтом. Лист KKT_INFO: строка 1 — заголовки, по строке на ККТ (по РНМ) со строки 2.
/// Лист KKT_LOG: строка на (РНМ, месяц) со статистикой коррекций.
/// </summary>
public sealed class GoogleSheetsKktLogService
{
    /// <summary>
    /// The statistics sheet name is fixed, while the info sheet name comes from Configure.
    /// </summary>
    private const string LogWorksheet = "KKT_LOG";
    /// <summary>
    /// Used both when writing the "Обновлено" column and, through TryParseDate, when reading it
    /// back.
    /// </summary>
    private const string DateTimeFormat = "dd.MM.yyyy HH:mm:ss";
    /// <summary>
    /// How far the PC clock may lag the row's timestamp before ToRowData flags tampering.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Holds 21 titles for columns A through U. Its length sets the width of DeviceValues, and its
    /// order must match the column constants below.
    /// </summary>
    private static readonly string[] InfoHeader =
    {
        "РНМ", "Заводской №", "Модель", "ИНН", "Организация", "Номер ФН", "Срок ФН", "Активация",
        "Подписка", "Подписка до", "Лицензионный ключ", "Часы переведены", "Смена", "ФФД", "ОФД",
        "Неотправлено в ОФД", "Тег 2108", "RuDesk ID", "Статус Блокировки", "Обновлено", "Версия программы"
    };

    private static readonly string[] LogHeader =
    {
        "РНМ", "Месяц", "Документов", "Успешно", "Ошибок", "Сумма", "Закрытий смены", "Копий документа", "Обновлено"
    };

    // Колонки KKT_INFO (0 = A).
    private const int ColActivation = 7, ColSubscription = 8, ColSubscriptionEnd = 9, ColLicenseKey = 10,
        ColClockTampered = 11, ColBlockStatus = 18, ColUpdated = 19;

    /// <summary>
    /// Shared by every instance; any request taking longer than 20 seconds fails with a timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly string _keyPath;
    private readonly string _apiBase;
    private string _spreadsheetId = "";
    private string _worksheet = "KKT_INFO";
    private bool _enabled;
    /// <summary>
    /// Built lazily in GetTokenAsync and cleared when a new key is imported.
    /// </summary>
    private GoogleCredential? _credential;

    public GoogleSheetsKktLogService(string appName)
    {
        _keyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName, "service_account.json");
        // Normalised to exactly one trailing slash, so SendAsync can append "v4/..." directly.
        _apiBase = ApiBaseUrl.TrimEnd('/') + "/";
    }

    /// <summary>Адрес Sheets API: KKT_GOOGLE_SHEETS_API_URL или настоящий.</summary>
    public static string ApiBaseUrl =>
        Environment.GetEnvironmentVariable("KKT_GOOGLE_SHEETS_API_URL") is { Length: > 0 } url ? url : "https://sheets.googleapis.com/";

    /// <summary>
    /// Failures are logged, not thrown. The source file is deleted only after the copy succeeds.
    /// </summary>
    public void ImportServiceAccountFromFile(string path, bool deleteSource, Action<string> log)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)!);
            File.Copy(path, _keyPath, overwrite: true);
            // Clearing the cached credential makes the next request load the new key.
            _credential = null;
            if (deleteSource) File.Delete(path);
            log?.Invoke("Google Sheets: ключ сервисного аккаунта сохранён.");
        }
        catch (Exception ex)
        {
            log?.Invoke("ImportServiceAccountFromFile EX: " + ex.Message);
        }
    }

    public bool HasServiceAccountKey() => File.Exists(_keyPath);

    public void Configure(string spreadsheetId, string worksheetName, bool enabled, Action<string> log)
    {
        _spreadsheetId = spreadsheetId?.Trim() ?? "";
        // A blank name falls back to KKT_INFO.
        _worksheet = string.IsNullOrWhiteSpace(worksheetName) ? "KKT_INFO" : worksheetName.Trim();
        _enabled = enabled;
        log?.Invoke($"Google Sheets: таблица настроена (лист {_worksheet}, включено={enabled}).");
    }

    /// <summary>Находит строку ККТ по РНМ (колонка A) или добавляет новую: H = I = «Нет».</summary>
    public async Task<SheetRowData?> FindOrCreateByRnmAsync(string rnm, KktSnapshot snap, Action<string> log, string? rudesk)
    {
        if (!IsReady(log)) return null;
        // An empty sheet returns no rows, which triggers writing the header into row 1.
        var rows = await GetAsync($"{_worksheet}!A:U").ConfigureAwait(false);
        if (rows.Count == 0)
        {
            await UpdateAsync($"{_worksheet}!A1:U1", InfoHeader).ConfigureAwait(false);
            // Keeps list indexes aligned with sheet rows: index i is sheet row i + 1.
            rows.Add(InfoHeader.ToList());
        }

        // Starts at 1 to skip the header. The first row whose column A exactly equals the RNM
        // wins.
        for (var i = 1; i < rows.Count; i++)
        {
            if (Cell(rows[i], 0) == rnm)
                return ToRowData(i + 1, rows[i]);
        }

        var values = DeviceValues(snap, false, false, rudesk, "");
        values[0] = rnm;
        values[ColActivation] = "Нет";
        values[ColSubscription] = "Нет";
        values[ColUpdated] = DateTime.Now.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        // The row number is parsed from the API's updatedRange. If it cannot be read, the result
        // is -1, and that value becomes SheetRow.
        var row = await AppendAsync($"{_worksheet}!A:U", values).ConfigureAwait(false);
        log?.Invoke($"Google Sheets: добавлена строка {row} для РНМ {rnm}.");
        // The timestamp was just set to now, so the clock check in ToRowData does not fire for
        // this new row.
        return ToRowData(row, values.ToList());
    }

    /// <summary>Перечитывает строку (активация, подписка, ключ, часы).</summary>
    public async Task<SheetRowData?> RereadActivationAsync(int row, Action<string> log)
    {
        if (!IsReady(log)) return null;
        var rows = await GetAsync($"{_worksheet}!A{row}:U{row}").ConfigureAwait(false);
        // An empty or missing row yields null.
        return rows.Count == 0 ? null : ToRowData(row, rows[0]);
    }

    /// <summary>
    /// Пишет в строку только изменившиеся данные устройства (колонки H–K не трогает); статус
    /// блокировки сравнивается без строки «Обновлено: …». licenseKey и previousSnap не пишутся:
    /// сравнение идёт с тем, что уже стоит в таблице.
    /// </summary>
    public async Task UpdateDeviceDataIfChangedAsync(int row, KktSnapshot snap, KktSnapshot? previousSnap, bool clockTampered,
        Action<string> log, string licenseKey, bool tag2108, string? rudesk, string blockStatus)
    {
        // Row 1 is the header and lower numbers are not sheet rows, so nothing is written for
        // them.
        if (!IsReady(log) || row < 2) return;
        var rows = await GetAsync($"{_worksheet}!A{row}:U{row}").ConfigureAwait(false);
        // A missing row is treated as all-empty cells, so every non-empty wanted value counts as
        // changed.
        var current = rows.Count > 0 ? rows[0] : new List<string>();
        var wanted = DeviceValues(snap, clockTampered, tag2108, rudesk, blockStatus);

        var changed = new List<int>();
        // Starting at 1 skips the RNM in A. Admin columns H–K and the timestamp in T are never
        // compared.
        for (var col = 1; col < wanted.Length; col++)
        {
            if (col is >= ColActivation and <= ColLicenseKey or ColUpdated) continue;
            // Both sides go through StripTimestamp, so a status that differs only in its embedded
            // update time does not cause a write.
            var same = col == ColBlockStatus
                ? KktBlockReasons.StripTimestamp(Cell(current, col)) == KktBlockReasons.StripTimestamp(wanted[col])
                : Cell(current, col) == wanted[col];
            if (!same) changed.Add(col);
        }
        if (changed.Count == 0) return;

        // The timestamp is written only when at least one other column changed.
        changed.Add(ColUpdated);
        wanted[ColUpdated] = DateTime.Now.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        // Sends one PUT per changed cell. ColumnName yields a single letter, and the highest
        // column used here is U.
        foreach (var col in changed)
            await UpdateAsync($"{_worksheet}!{ColumnName(col)}{row}", new[] { wanted[col] }).ConfigureAwait(false);
        log?.Invoke($"Google Sheets: строка {row} обновлена ({string.Join(", ", changed.Select(c => InfoHeader[c]))}).");
    }

    /// <summary>KKT_LOG: по строке на (РНМ, месяц); существующие строки обновляются, новые добавляются.</summary>
    public async Task SyncCorrectionStatsToLogAsync(KktSnapshot snap, List<CorrectionMonthlyStats> stats, Action<string> log,
        Dictionary<string, int>? closeShiftCounts, Dictionary<string, int>? printCopyCounts)
    {
        if (!IsReady(log)) return;
        var rnm = snap.KktRegNumber ?? "";
        var rows = await GetAsync($"{LogWorksheet}!A:I").ConfigureAwait(false);
        if (rows.Count == 0)
        {
            await UpdateAsync($"{LogWorksheet}!A1:I1", LogHeader).ConfigureAwait(false);
            rows.Add(LogHeader.ToList());
        }

        // One timestamp is shared by all rows written in this call.
        var now = DateTime.Now.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        foreach (var month in stats)
        {
            // A null count dictionary, or a month missing from it, gives 0 for that count.
            var values = new[]
            {
                rnm, month.Month, Num(month.Documents), Num(month.Successes), Num(month.Errors),
                month.SuccessAmount.ToString("0.00", CultureInfo.InvariantCulture),
                Num(closeShiftCounts?.GetValueOrDefault(month.Month) ?? 0),
                Num(printCopyCounts?.GetValueOrDefault(month.Month) ?? 0), now
            };
            // The search starts at 1 to skip the header. A result above 0 means the row was found,
            // and its sheet row is index + 1.
            var index = rows.FindIndex(1, r => Cell(r, 0) == rnm && Cell(r, 1) == month.Month);
            if (index > 0)
            {
                await UpdateAsync($"{LogWorksheet}!A{index + 1}:I{index + 1}", values).ConfigureAwait(false);
            }
            else
            {
                await AppendAsync($"{LogWorksheet}!A:I", values).ConfigureAwait(false);
                // The appended row is added to the local list, so a later entry for the same RNM
                // and month finds it and takes the update branch.
                rows.Add(values.ToList());
            }
        }
        log?.Invoke($"KKT_LOG: выгружено месяцев — {stats.Count}.");
    }

    /// <summary>dd.MM.yyyy (до конца дня), dd.MM.yyyy HH:mm[:ss], yyyy-MM-dd (до конца дня).</summary>
    public static DateTime? TryParseDate(string text)
    {
        // Null becomes an empty string, which fails every format and returns null.
        var s = (text ?? "").Trim();
        // A date-only text means the end of that day: the result is that date at 23:59:59.9999999.
        if (DateTime.TryParseExact(s, new[] { "dd.MM.yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return day.Date.AddDays(1).AddTicks(-1);
        // Texts that include a time are returned unchanged.
        if (DateTime.TryParseExact(s, new[] { "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            return at;
        return null;
    }

    // ---------- строки листа ----------

    private static SheetRowData ToRowData(int row, List<string> values)
    {
        // Column T holds the time this class writes in DateTimeFormat.
        var updated = TryParseDate(Cell(values, ColUpdated));
        return new SheetRowData
        {
            SheetRow = row,
            Activation = Cell(values, ColActivation),
            Subscription = Cell(values, ColSubscription),
            SubscriptionEndDate = Cell(values, ColSubscriptionEnd),
            LicenseKey = Cell(values, ColLicenseKey),
            // Часы ПК отстают от последнего обновления строки — значит, их перевели назад.
            ClockTampered = string.Equals(Cell(values, ColClockTampered), "Да", StringComparison.OrdinalIgnoreCase)
                            || (updated.HasValue && DateTime.Now < updated.Value - ClockTolerance)
        };
    }

    private static string[] DeviceValues(KktSnapshot s, bool clockTampered, bool tag2108, string? rudesk, string blockStatus)
    {
        // Every cell starts as "", so H–K and T stay empty unless the caller fills them.
        var v = new string[InfoHeader.Length];
        Array.Fill(v, "");
        v[0] = s.KktRegNumber ?? "";
        v[1] = s.SerialNumber ?? "";
        v[2] = s.ModelName ?? "";
        v[3] = s.Inn ?? "";
        v[4] = s.OrgName ?? "";
        v[5] = s.FnNumber ?? "";
        // Only the date part of the FN expiry is kept.
        v[6] = s.FnValidTo?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "";
        v[ColClockTampered] = clockTampered ? "Да" : "Нет";
        // Example: "ОТКРЫТА", shift 12, open over 24 hours gives "ОТКРЫТА №12 (>24ч)". A null
        // shift text becomes "-".
        v[12] = (s.ShiftText ?? "-") + (s.ShiftNumber is { } n ? " №" + n : "") + (s.IsShiftExpired24h ? " (>24ч)" : "");
        v[13] = s.FfdNumber ?? "";
        v[14] = s.OfdName ?? "";
        v[15] = s.OfdUnsentDocumentsCount?.ToString(CultureInfo.InvariantCulture) ?? "";
        v[16] = tag2108 ? "Да" : "Нет";
        v[17] = rudesk ?? "";
        v[ColBlockStatus] = blockStatus ?? "";
        v[20] = AppVersion.Text;
        return v;
    }

    /// <summary>
    /// The Sheets API leaves out trailing empty cells, so any column past the end of a row reads as
    /// "".
    /// </summary>
    private static string Cell(List<string> row, int col) => col < row.Count ? row[col] ?? "" : "";

    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps 0–25 to A–Z only; the callers here pass at most 20.
    /// </summary>
    private static string ColumnName(int col) => ((char)('A' + col)).ToString();

    /// <summary>
    /// Checks run in order: enabled, spreadsheet ID, key file. Only the first failure is logged.
    /// </summary>
    private bool IsReady(Action<string> log)
    {
        if (!_enabled) { log?.Invoke("Google Sheets: выключено."); return false; }
        if (string.IsNullOrWhiteSpace(_spreadsheetId)) { log?.Invoke("Google Sheets: SpreadsheetId не задан."); return false; }
        if (!HasServiceAccountKey()) { log?.Invoke("Google Sheets: нет ключа сервисного аккаунта."); return false; }
        return true;
    }

    // ---------- Sheets REST v4 ----------

    private async Task<List<List<string>>> GetAsync(string range)
    {
        using var resp = await SendAsync(HttpMethod.Get, range, "", null).ConfigureAwait(false);
        var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        // A response without "values" (an empty range) gives an empty list. Each cell is converted
        // to its string form.
        return json?["values"]?.AsArray()
                   .Select(r => r!.AsArray().Select(c => c?.ToString() ?? "").ToList()).ToList()
               ?? new List<List<string>>();
    }

    private async Task UpdateAsync(string range, IEnumerable<string> row)
    {
        // RAW stores values as given instead of parsing them as formulas or numbers.
        using var _ = await SendAsync(HttpMethod.Put, range, "?valueInputOption=RAW", row).ConfigureAwait(false);
    }

    /// <summary>Добавляет строку после таблицы; возвращает номер добавленной строки.</summary>
    private async Task<int> AppendAsync(string range, IEnumerable<string> row)
    {
        // INSERT_ROWS inserts new rows for the data instead of overwriting cells below the table.
        using var resp = await SendAsync(HttpMethod.Post, range, ":append?valueInputOption=RAW&insertDataOption=INSERT_ROWS", row).ConfigureAwait(false);
        var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        var updated = json?["updates"]?["updatedRange"]?.ToString() ?? "";
        // Takes the first run of digits after the sheet name, so "KKT_INFO!A7:U7" gives 7.
        var digits = new string(updated.Substring(updated.IndexOf('!') + 1).SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : -1;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string range, string suffix, IEnumerable<string>? row)
    {
        // The ID and range are percent-encoded, so characters such as '!' and ':' stay inside one
        // path segment.
        var url = $"{_apiBase}v4/spreadsheets/{Uri.EscapeDataString(_spreadsheetId)}/values/{Uri.EscapeDataString(range)}{suffix}";
        var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetTokenAsync().ConfigureAwait(false));
        if (row != null)
        {
            // The body carries one row in row-major order.
            var body = new JsonObject { ["majorDimension"] = "ROWS", ["values"] = new JsonArray(new JsonArray(row.Select(v => (JsonNode?)v).ToArray())) };
            // values.update names its range in the body too; values.append takes it from the URL only.
            if (method == HttpMethod.Put) body["range"] = range;
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }
        var resp = await Http.SendAsync(req).ConfigureAwait(false);
        // A failed status throws with the status code and response text. The public methods do not
        // catch it, so it reaches their callers.
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            resp.Dispose();
            throw new HttpRequestException($"Sheets API {(int)resp.StatusCode}: {text}");
        }
        // The caller owns the response and disposes it.
        return resp;
    }

    private async Task<string> GetTokenAsync()
    {
        // Loaded once from the key file with the spreadsheets scope, and reused until a key import
        // clears it.
        _credential ??= CredentialFactory.FromFile<ServiceAccountCredential>(_keyPath)
            .ToGoogleCredential()
            .CreateScoped("https://www.googleapis.com/auth/spreadsheets");
        return await _credential.UnderlyingCredential.GetAccessTokenForRequestAsync().ConfigureAwait(false);
    }
}
