/*
 * Appends one tab-separated line per sent correction document to a file for its month, and later
 * totals those files by month. Record and GetAllMonthlyStats share one static lock, so reads and
 * writes within the process do not interleave. A record's month comes from its timestamp. Only
 * lines with the Ok result token count as successes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EvvoDex.Models;

namespace EvvoDex.Services;

/// <summary>Статистика отправленных коррекций за месяц.</summary>
public sealed class CorrectionMonthlyStats
{
    /// <summary>"yyyy-MM".</summary>
    public string Month { get; init; } = "";
    public int Documents { get; init; }
    public int Successes { get; init; }
    public int Errors { get; init; }
    /// <summary>Сумма успешно пробитых документов.</summary>
    public decimal SuccessAmount { get; init; }
}

/// <summary>
/// Архив отправленных коррекций: по строке на документ в файлах месяцев
/// %AppData%/&lt;appName&gt;/corrections-archive/yyyy-MM.tsv.
/// </summary>
public sealed class CorrectionSendArchiveService
{
    /// <summary>
    /// The lock is static, so it covers every instance in the process whatever appName it was
    /// given.
    /// </summary>
    private static readonly object Sync = new();
    private readonly string _dir;

    public CorrectionSendArchiveService(string appName)
    {
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName, "corrections-archive");
    }

    public void Record(string kktRegNumber, string docId, CorrectionReceiptType type, decimal amount,
        CorrectionSendResult result, string message, DateTime? at = null)
    {
        var time = at ?? DateTime.Now;
        // Field order is time, RNM, document ID, type, amount, result token, message.
        // GetAllMonthlyStats reads the amount at index 4 and the result at index 5.
        var line = string.Join("\t",
            time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), Clean(kktRegNumber), Clean(docId), type,
            amount.ToString("0.00", CultureInfo.InvariantCulture), result.ToToken(), Clean(message));
        lock (Sync)
        {
            Directory.CreateDirectory(_dir);
            // The file name comes from the record time, so an explicit earlier `at` writes into
            // that month's file.
            File.AppendAllLines(Path.Combine(_dir, time.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".tsv"), new[] { line });
        }
    }

    /// <summary>По месяцам "yyyy-MM" в порядке возрастания.</summary>
    public List<CorrectionMonthlyStats> GetAllMonthlyStats()
    {
        var stats = new List<CorrectionMonthlyStats>();
        lock (Sync)
        {
            if (!Directory.Exists(_dir)) return stats;
            // The pattern picks yyyy-MM.tsv names, and ordinal sorting of those names is
            // chronological.
            foreach (var file in Directory.GetFiles(_dir, "????-??.tsv").OrderBy(f => f, StringComparer.Ordinal))
            {
                // Clean removes tabs from every text field, so a written line splits into exactly
                // seven parts. Shorter lines are skipped.
                var records = File.ReadAllLines(file).Select(l => l.Split('\t')).Where(p => p.Length >= 7).ToList();
                var ok = records.Where(p => p[5] == CorrectionSendResult.Ok.ToToken()).ToList();
                // Errors counts every line that is not Ok. Only Ok amounts are summed, parsed in
                // the same invariant format they were written in.
                stats.Add(new CorrectionMonthlyStats
                {
                    Month = Path.GetFileNameWithoutExtension(file),
                    Documents = records.Count,
                    Successes = ok.Count,
                    Errors = records.Count - ok.Count,
                    SuccessAmount = ok.Sum(p => decimal.Parse(p[4], CultureInfo.InvariantCulture))
                });
            }
        }
        return stats;
    }

    /// <summary>
    /// A tab or line break would split a field or a record, so each becomes a space.
    /// </summary>
    private static string Clean(string? s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
}
