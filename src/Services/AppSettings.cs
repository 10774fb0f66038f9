/*
 * Keeps the program's settings as one object, serialized to indented JSON in a per-user
 * application-data folder. Load never throws: a missing, unreadable or invalid file gives fresh
 * defaults. Null dictionaries read from the file are replaced with empty ones, so callers can
 * index them directly. Save creates the folder if needed and overwrites the whole file each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace EvvoDex.Services;

public sealed class AppSettings
{
    public string? GoogleSpreadsheetId { get; set; }
    public string? GoogleWorksheetName { get; set; }
    public bool GoogleSheetsEnabled { get; set; }
    public string? ToiletCode { get; set; }
    public string? OperatorInn { get; set; }
    public string? LastIpAddress { get; set; }
    /// <summary>
    /// Zero when the file holds no port.
    /// </summary>
    public int LastIpPort { get; set; }
    /// <summary>"IP" или "USB".</summary>
    public string? LastConnectionMode { get; set; }
    public string? CachedExternalIp { get; set; }
    public string? CachedInternalIp { get; set; }
    public string? CachedMacAddress { get; set; }
    /// <summary>Месяц "yyyy-MM" → число нажатий «Закрыть смену».</summary>
    public Dictionary<string, int> CloseShiftCounts { get; set; } = new();
    /// <summary>Месяц "yyyy-MM" → число нажатий «Копия последнего документа».</summary>
    public Dictionary<string, int> PrintLastDocCopyCounts { get; set; } = new();
}

/// <summary>Настройки в одном JSON-файле %AppData%/&lt;appName&gt;/settings.json.</summary>
public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public AppSettingsStore(string appName)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
        _path = Path.Combine(dir, "settings.json");
    }

    /// <summary>Отсутствующий или нечитаемый файл — настройки по умолчанию.</summary>
    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new AppSettings();
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new AppSettings();
            // A JSON null for a dictionary replaces the property initializer with null, so empty
            // dictionaries are restored here.
            settings.CloseShiftCounts ??= new();
            settings.PrintLastDocCopyCounts ??= new();
            return settings;
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        // The path is always built from a folder plus "settings.json", so GetDirectoryName cannot
        // return null here.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
