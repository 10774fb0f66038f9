/*
 * Appends timestamped lines to one log file per local day and creates the folder when needed. A
 * per-instance lock keeps concurrent calls on one logger from interleaving.
 */
using System;
using System.IO;

namespace EvvoDex.Services;

/// <summary>Журнал: строка с отметкой времени в файл дня %AppData%/&lt;appName&gt;/logs/yyyy-MM-dd.log.</summary>
public sealed class FileLogger
{
    private readonly string _dir;
    private readonly object _lock = new();

    public FileLogger(string appName)
    {
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName, "logs");
    }

    public void WriteLine(string line)
    {
        var now = DateTime.Now;
        lock (_lock)
        {
            Directory.CreateDirectory(_dir);
            File.AppendAllText(Path.Combine(_dir, now.ToString("yyyy-MM-dd") + ".log"),
                $"{now:HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
    }
}
