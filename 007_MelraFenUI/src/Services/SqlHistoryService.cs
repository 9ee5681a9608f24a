/*
 * Keeps an in-memory list of executed SQL texts, newest first, and mirrors it to a JSON file in
 * the user's local application data folder. Load fills the list from that file, and Add and Clear
 * rewrite the file after each change; file errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MelraFen.UI.Services;

/// <summary>
/// Historial de sentencias SQL ejecutadas. Persiste en %LocalAppData%\DBASydanoForOracle\sql_history.json.
/// Últimas 200 entradas.
/// </summary>
public class SqlHistoryService
{
    private static readonly string HistoryFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelraFen", "sql_history.json");

    private const int MaxHistory = 200;

    private readonly List<string> _history = new();

    public IReadOnlyList<string> Entries => _history;

    public void Load()
    {
        try
        {
            if (!File.Exists(HistoryFilePath)) return;
            var json = File.ReadAllText(HistoryFilePath);
            // A missing, unreadable or malformed file leaves the list unchanged; at most 200
            // entries are added, in file order.
            var entries = JsonSerializer.Deserialize<List<string>>(json);
            if (entries != null)
                foreach (var e in entries.Take(MaxHistory))
                    _history.Add(e);
        }
        catch { /* silencioso */ }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryFilePath)!);
            File.WriteAllText(HistoryFilePath,
                JsonSerializer.Serialize(_history.TakeLast(MaxHistory).ToList()));
        }
        catch { /* silencioso */ }
    }

    public void Add(string sql)
    {
        // Blank text, or text shorter than four characters after trimming, is ignored.
        if (string.IsNullOrWhiteSpace(sql) || sql.Trim().Length < 4) return;
        var trimmed = sql.Trim();
        // Eliminar duplicado exacto más reciente y añadir al principio
        _history.Remove(trimmed);
        _history.Insert(0, trimmed);
        // Entries past position 200 are cut, so the oldest fall off first.
        if (_history.Count > MaxHistory)
            _history.RemoveRange(MaxHistory, _history.Count - MaxHistory);
        Save();
    }

    public void Clear()
    {
        _history.Clear();
        Save();
    }
}
