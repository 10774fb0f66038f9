// Stand-in for Google Sheets (the servers the program talks to): spreadsheets kept in a JSON file,
// read and written in A1 notation. It writes only what a request or a test hands it.
// Columns H–K of the info sheet (activation, subscription, its end date, licence key) are the
// program's licence check: only an in-process call (a test's) sets them. Over HTTP they are not
// written, and they are neither loaded from the data file nor saved into it, so a run by hand stays
// not activated. Every sheet but KKT_LOG counts as the info sheet, as the program's tab can be renamed.
using System.Text.Json;

namespace CloudStandIn;

public sealed class SheetStore
{
    private readonly string _file;
    private readonly object _sync = new();
    // spreadsheet id → sheet name → rows of cells
    private readonly Dictionary<string, Dictionary<string, List<List<string>>>> _books;

    /// <summary>Loads the file; a missing file starts one spreadsheet with empty KKT_INFO and KKT_LOG.</summary>
    public SheetStore(string file, string spreadsheetId)
    {
        _file = file;
        _books = File.Exists(file)
            ? WithoutLicenceCells(JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, List<List<string>>>>>(File.ReadAllText(file)) ?? new())
            : new() { [spreadsheetId] = new() { ["KKT_INFO"] = new(), ["KKT_LOG"] = new() } };
    }

    public sealed class SheetException(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    /// <summary>Cells of the range; trailing empty cells and rows left out, as the API does.</summary>
    public List<List<string>> Get(string spreadsheetId, string range)
    {
        lock (_sync)
        {
            var (rows, r1, c1, r2, c2) = Resolve(spreadsheetId, range);
            var result = new List<List<string>>();
            for (var r = r1; r <= Math.Min(r2, rows.Count); r++)
            {
                var row = rows[r - 1];
                var cells = new List<string>();
                for (var c = c1; c <= Math.Min(c2, row.Count); c++) cells.Add(row[c - 1]);
                while (cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
                result.Add(cells);
            }
            while (result.Count > 0 && result[^1].Count == 0) result.RemoveAt(result.Count - 1);
            return result;
        }
    }

    /// <summary>Writes the values from the range's top-left cell; over HTTP, licence cells are left as they are.</summary>
    public string Update(string spreadsheetId, string range, List<List<string>> values, bool overHttp = false)
    {
        lock (_sync)
        {
            var (rows, r1, c1, _, _) = Resolve(spreadsheetId, range);
            Write(rows, r1, c1, values, overHttp ? SheetOf(range) : null);
            Save();
            return range;
        }
    }

    /// <summary>Adds the values after the last non-empty row; returns the written range.</summary>
    public string Append(string spreadsheetId, string range, List<List<string>> values, bool overHttp = false)
    {
        lock (_sync)
        {
            var (rows, _, c1, _, _) = Resolve(spreadsheetId, range);
            var last = rows.FindLastIndex(r => r.Any(c => c.Length > 0)) + 1;
            Write(rows, last + 1, c1, values, overHttp ? SheetOf(range) : null);
            Save();
            var width = values.Count == 0 ? 1 : values.Max(v => v.Count);
            return $"{SheetOf(range)}!{Column(c1)}{last + 1}:{Column(c1 + width - 1)}{last + values.Count}";
        }
    }

    /// <summary>Writes the cells; with a <paramref name="guardedSheet"/>, not its licence cells.</summary>
    private static void Write(List<List<string>> rows, int r1, int c1, List<List<string>> values, string? guardedSheet)
    {
        for (var i = 0; i < values.Count; i++)
        {
            while (rows.Count < r1 + i) rows.Add(new List<string>());
            var row = rows[r1 + i - 1];
            for (var j = 0; j < values[i].Count; j++)
            {
                while (row.Count < c1 + j) row.Add("");
                if (guardedSheet == null || !IsLicenceCell(guardedSheet, c1 + j)) row[c1 + j - 1] = values[i][j] ?? "";
            }
        }
    }

    private (List<List<string>> Rows, int R1, int C1, int R2, int C2) Resolve(string spreadsheetId, string range)
    {
        if (!_books.TryGetValue(spreadsheetId, out var book))
            throw new SheetException(404, "Requested entity was not found.");
        var sheet = SheetOf(range);
        if (!book.TryGetValue(sheet, out var rows))
            throw new SheetException(400, "Unable to parse range: " + range);
        var cells = range.Contains('!') ? range[(range.LastIndexOf('!') + 1)..] : "A:ZZ";
        var parts = cells.Split(':');
        var (r1, c1) = Ref(parts[0], 1);
        var (r2, c2) = parts.Length > 1 ? Ref(parts[1], int.MaxValue) : (r1, c1);
        return (rows, r1, c1, r2, c2);
    }

    private static string SheetOf(string range)
        => (range.Contains('!') ? range[..range.LastIndexOf('!')] : range).Trim('\'');

    private static (int Row, int Col) Ref(string a1, int defaultRow)
    {
        var letters = new string(a1.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        var digits = a1[letters.Length..];
        var col = letters.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
        if (letters.Length == 0 || (digits.Length > 0 && !digits.All(char.IsDigit)))
            throw new SheetException(400, "Unable to parse range: " + a1);
        return (digits.Length > 0 ? int.Parse(digits) : defaultRow, col);
    }

    private static string Column(int col) => col <= 26 ? ((char)('A' + col - 1)).ToString() : Column((col - 1) / 26) + (char)('A' + (col - 1) % 26);

    private static bool IsLicenceCell(string sheet, int col) => sheet != "KKT_LOG" && col is >= 8 and <= 11;

    private static Dictionary<string, Dictionary<string, List<List<string>>>> WithoutLicenceCells(
        Dictionary<string, Dictionary<string, List<List<string>>>> books)
        => books.ToDictionary(b => b.Key, b => b.Value.ToDictionary(s => s.Key,
            s => s.Value.Select(r => r.Select((c, i) => IsLicenceCell(s.Key, i + 1) ? "" : c).ToList()).ToList()));

    private void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(WithoutLicenceCells(_books)));
}
