/*
 * Keeps the app's JSON state under one root folder: settings, run reports in Logs, and an
 * active.json recovery marker. Acquire returns an exclusive handle on operation.lock that callers
 * hold with using while they read and change files. Read, Write and Settings take no lock
 * themselves, so code already holding the lease calls them directly, and a second Acquire while a
 * lease is open is refused by the FileShare.None mode. Write replaces files through a flushed
 * temporary copy, and RecentActivity summarises the five newest report files.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bravidor.UpdateManager.Core;

public sealed class Storage
{
    public static JsonSerializerOptions JsonOptions { get; } = new() { WriteIndented = true };
    public string Root { get; }
    public string LogDirectory => Path.Combine(Root, "Logs");
    public string RecoveryFile => Path.Combine(Root, "active.json");
    public Storage(string root) { Root = root; Directory.CreateDirectory(LogDirectory); }
    public FileStream Acquire() => new(Path.Combine(Root, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    public T? Read<T>(string name)
    {
        var path = Path.Combine(Root, name);
        if (!File.Exists(path)) return default;
        // A missing file gives default, but a file whose JSON is the null literal throws instead
        // of being treated as absent.
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? throw new InvalidDataException(name + " is empty. The original file has been preserved.");
    }
    public void Write<T>(string name, T value)
    {
        var path = Path.Combine(Root, name);
        // The unique temporary name and CreateNew keep concurrent writers off the same temp file;
        // Flush(true) pushes the bytes to disk so the target is only replaced after the full
        // content has been written.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
        File.Move(temp, path, true);
    }
    public IReadOnlyList<string> RecentActivity()
    {
        var lines = new List<string>();
        // Only names in the report id format match, so last-scan, last-automatic, last-scheduled
        // and reviewed- files are left out; ordinal descending order on the timestamp prefix puts
        // the newest first.
        foreach (var path in Directory.EnumerateFiles(LogDirectory, "*.json").Where(p => Regex.IsMatch(Path.GetFileName(p), @"^\d{8}-\d{6}-[a-f0-9]{32}\.json$")).OrderByDescending(p => Path.GetFileName(p), StringComparer.Ordinal).Take(5))
        {
            // Reports over 4,000,000 bytes are listed by name only and never parsed.
            if (new FileInfo(path).Length > 4_000_000) { lines.Add(Path.GetFileName(path) + ": large report; use Open local logs to inspect."); continue; }
            try
            {
                var report = Read<RunReport>(Path.Combine("Logs", Path.GetFileName(path))) ?? throw new InvalidDataException("Missing results");
                if (report.Results is null) throw new InvalidDataException("Missing results");
                lines.Add($"{report.Started.LocalDateTime:g}  {report.Results.Count} package results");
                lines.AddRange(report.Results.Select(r => $"  {r.Package.Id}: {r.Status} — {r.Message}"));
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or NullReferenceException) { lines.Add(Path.GetFileName(path) + ": could not read this report. Original retained; use Open local logs."); }
        }
        return lines;
    }
    public AppSettings Settings() => Read<AppSettings>("settings.json") ?? new();

    public void SaveSettings(AppSettings settings)
    {
        using var lease = Acquire();
        Write("settings.json", settings);
    }

    public AppSettings ChangeSettings(Func<AppSettings, AppSettings> change)
    {
        using var lease = Acquire();
        var saved = change(Settings());
        Write("settings.json", saved);
        return saved;
    }

    public AppSettings SaveAutomaticPreference(bool enabled, bool acceptAgreements) => ChangeSettings(current =>
    {
        if (enabled && !acceptAgreements) throw new InvalidOperationException("Approve agreement handling before enabling automatic updates.");
        // Turning automatic off also ends an all-eligible schedule: with ScheduledUpdates and
        // ScheduledAllEligible true and enabled false, both become false, while a selected-app
        // schedule keeps running.
        return current with { AutomaticUpdatesEnabled = enabled, AcceptAgreements = acceptAgreements, ScheduledUpdates = current.ScheduledUpdates && (enabled || !current.ScheduledAllEligible), ScheduledAllEligible = enabled && current.ScheduledAllEligible };
    });

    public bool NeedsRecovery => File.Exists(RecoveryFile);
    public void ClearRecovery()
    {
        using var lease = Acquire();
        // Moving the marker into Logs keeps it for inspection and makes NeedsRecovery false.
        if (File.Exists(RecoveryFile))
            File.Move(RecoveryFile, Path.Combine(LogDirectory, $"reviewed-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json"));
    }
    public void SaveReport(RunReport report) => Write(Path.Combine("Logs", report.Id + ".json"), report);
}
