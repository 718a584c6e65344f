using System.Text.Json;
using System.Text.Json.Serialization;

namespace LCleanerGUI.Core;

/// <summary>How often a scheduled clean runs; the order is the scheduler page's list.</summary>
public enum ScheduleFrequency { Daily, Weekly, Monthly, AtLogon }

/// <summary>
/// A recurring clean edited on the scheduler page. Its Id names the Windows task and is what the
/// task passes to <c>--clean</c>.
/// </summary>
public class CleanSchedule
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public CleanScope Scope { get; set; }
    public bool Enabled { get; set; } = true;
    public ScheduleFrequency Frequency { get; set; }
    /// <summary>Used by weekly tasks.</summary>
    public DayOfWeek WeekDay { get; set; } = DayOfWeek.Monday;
    /// <summary>Used by monthly tasks: 1 to 28, a day every month has.</summary>
    public int DayOfMonth { get; set; } = 1;
    /// <summary>"HH:mm"; a task run at logon has no time.</summary>
    public string Time { get; set; } = "12:00";

    /// <summary>The first time after now the task fires; null at logon, which has no date.</summary>
    public DateTime? NextRun(DateTime now)
    {
        if (Frequency == ScheduleFrequency.AtLogon || !TimeSpan.TryParse(Time, out var at)) return null;
        switch (Frequency)
        {
            case ScheduleFrequency.Daily:
            {
                var next = now.Date + at;
                return next > now ? next : next.AddDays(1);
            }
            case ScheduleFrequency.Weekly:
            {
                var next = now.Date.AddDays(((int)WeekDay - (int)now.DayOfWeek + 7) % 7) + at;
                return next > now ? next : next.AddDays(7);
            }
            default:
            {
                var next = new DateTime(now.Year, now.Month, DayOfMonth) + at;
                return next > now ? next : next.AddMonths(1);
            }
        }
    }
}

/// <summary>One clean that ran, scheduled or started by hand, as the history lists it.</summary>
public class CleanRun
{
    public DateTime At { get; set; }
    /// <summary>The schedule's Id; empty for the default scope.</summary>
    public string Profile { get; set; } = "";
    public string Name { get; set; } = "";
    public int Items { get; set; }
    public long Freed { get; set; }
    public bool Manual { get; set; }
}

/// <summary>
/// The schedules (schedules.json in the data folder) and the run history (runs.json in the log
/// folder chosen on the Options page). Both are read on every call: the scheduled runs write from
/// another process.
/// </summary>
public static class ScheduleStore
{
    /// <summary>The history keeps only this many runs, the newest.</summary>
    public const int MaxRuns = 100;

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    static string SchedulesFile => Path.Combine(AppSettings.DataDir, "schedules.json");
    static string RunsFile => Path.Combine(AppSettings.Load().LogFolder, "runs.json");

    public static List<CleanSchedule> Load() => Read<CleanSchedule>(SchedulesFile);

    public static CleanSchedule? Find(string id) => Load().FirstOrDefault(s => s.Id == id);

    /// <summary>Adds the schedule, or replaces the one with the same Id.</summary>
    public static void Save(CleanSchedule schedule)
    {
        var all = Load();
        var i = all.FindIndex(s => s.Id == schedule.Id);
        if (i >= 0) all[i] = schedule; else all.Add(schedule);
        Write(SchedulesFile, all);
    }

    public static void Delete(string id)
    {
        var all = Load();
        if (all.RemoveAll(s => s.Id == id) > 0) Write(SchedulesFile, all);
    }

    /// <summary>The run history, newest first.</summary>
    public static List<CleanRun> Runs() => Read<CleanRun>(RunsFile).OrderByDescending(r => r.At).ToList();

    /// <summary>
    /// Adds a run and drops the oldest past MaxRuns. A log folder that cannot be written (a removed
    /// drive chosen on the Options page) loses the entry rather than failing the clean that ran.
    /// </summary>
    public static void AppendRun(CleanRun run)
    {
        var runs = Runs();
        runs.Add(run);
        try { Write(RunsFile, runs.OrderByDescending(r => r.At).Take(MaxRuns).ToList()); } catch { }
    }

    /// <summary>A missing or unreadable file is an empty list.</summary>
    static List<T> Read<T>(string file)
    {
        try { if (File.Exists(file)) return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(file), Json) ?? []; } catch { }
        return [];
    }

    static void Write<T>(string file, List<T> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(items, Json));
    }
}
