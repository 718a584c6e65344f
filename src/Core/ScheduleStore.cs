// SKELETON: placeholder so the build links; replace with the real implementation.
namespace LCleanerGUI.Core;
public class CleanSchedule { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public CleanScope Scope { get; set; } }
public class CleanRun { public DateTime At { get; set; } public string Profile { get; set; } = ""; public string Name { get; set; } = ""; public int Items { get; set; } public long Freed { get; set; } public bool Manual { get; set; } }
public static class ScheduleStore
{
    public static CleanSchedule? Find(string id) => null;
    public static void AppendRun(CleanRun run) { }
}
