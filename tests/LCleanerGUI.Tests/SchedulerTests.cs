using LCleanerGUI.Core;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Tests;

public class SchedulerTests
{
    static readonly string[] FrenchDays = ["dimanche", "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi"];

    /// <summary>A draft as the editor fills it: weekly on the given day, System and Privacy ticked.</summary>
    static SchedulerViewModel Draft(string name, DayOfWeek day, string time = "12:00")
    {
        var vm = new SchedulerViewModel();
        vm.NewDraft();
        vm.DraftName = name;
        // Index 1 is weekly; the tests below use 2 for monthly and 3 for opening a session.
        vm.DraftFrequencyIndex = 1;
        // DayOfWeek counts from Sunday = 0, but the editor's list starts on Monday: Monday 1 → 0,
        // Friday 5 → 4, Sunday 0 → 6.
        vm.DraftWeekDayIndex = ((int)day + 6) % 7;
        vm.DraftTime = time;
        vm.DraftBrowsers = vm.DraftDev = false;
        vm.DraftPrivacy = true;
        return vm;
    }

    [Fact]
    public async Task A_saved_task_is_stored_listed_edited_switched_off_and_deleted()
    {
        using var t = new TempHome();
        var vm = Draft("Hebdo", DayOfWeek.Friday, "9:30");
        await vm.SaveAsync();

        var stored = Assert.Single(ScheduleStore.Load());
        // The time typed as "9:30" is stored as "09:30".
        Assert.Equal((CleanScope.System | CleanScope.Privacy, ScheduleFrequency.Weekly, DayOfWeek.Friday, "09:30", true),
            (stored.Scope, stored.Frequency, stored.WeekDay, stored.Time, stored.Enabled));
        var item = Assert.Single(vm.Items);
        Assert.Equal(("Hebdo", "Chaque vendredi à 09:30", "Système · Confidentialité"), (item.Name, item.FrequencyText, item.TargetsText));
        Assert.True(vm.HasItems && !vm.IsEditing);
        // The status message names the Windows Task Scheduler even when the tests run elsewhere.
        Assert.Contains("Planificateur de tâches de Windows", vm.StatusMessage);

        vm.Edit(item);
        vm.DraftName = "Hebdo 2";
        vm.DraftFrequencyIndex = 2;
        vm.DraftDayOfMonth = "15";
        await vm.SaveAsync();
        stored = Assert.Single(ScheduleStore.Load());
        Assert.Equal(("Hebdo 2", ScheduleFrequency.Monthly, 15), (stored.Name, stored.Frequency, stored.DayOfMonth));

        await vm.ToggleAsync(vm.Items[0], false);
        Assert.False(ScheduleStore.Find(stored.Id)!.Enabled);
        Assert.Equal("Désactivée", vm.Items[0].NextRunText);

        await vm.DeleteAsync(vm.Items[0]);
        Assert.Empty(ScheduleStore.Load());
        Assert.True(vm.IsEmpty);
    }

    [Fact]
    public async Task Run_now_cleans_the_tasks_scope_and_adds_a_run_to_the_history()
    {
        using var t = new TempHome();
        var history = t.File(".bash_history", 64);
        var vm = Draft("Traces", DayOfWeek.Monday);
        // Only Privacy is left ticked, and it covers .bash_history; the run frees exactly its 64
        // bytes.
        vm.DraftSystem = false;
        await vm.SaveAsync();
        Assert.False(vm.HasRuns);

        await vm.RunNowAsync(vm.Items[0]);

        Assert.False(File.Exists(history));
        var run = Assert.Single(vm.Runs);
        Assert.Equal(("Traces", "64 o libérés"), (run.TaskName, run.FreedText));
        Assert.True(vm.HasRuns);
        Assert.Contains("64 o", vm.StatusMessage);
    }

    [Fact]
    public void CanSave_needs_a_name_a_valid_time_and_day_and_a_target()
    {
        using var t = new TempHome();
        var vm = Draft("Ok", DayOfWeek.Monday);
        Assert.True(vm.CanSave);

        vm.DraftName = "  ";
        Assert.False(vm.CanSave);
        vm.DraftName = "Ok";
        vm.DraftTime = "25:00";
        Assert.False(vm.CanSave);
        // Opening a session has no time: a bad one no longer matters.
        vm.DraftFrequencyIndex = 3;
        Assert.True(vm.CanSave && !vm.ShowTime);

        vm.DraftTime = "07:15";
        vm.DraftFrequencyIndex = 2;
        // Day 29 is refused and 28 accepted, so a monthly task can fall on days 1 to 28 only.
        vm.DraftDayOfMonth = "29";
        Assert.False(vm.CanSave);
        vm.DraftDayOfMonth = "28";
        Assert.True(vm.CanSave);

        vm.DraftSystem = vm.DraftPrivacy = false;
        Assert.False(vm.CanSave);
    }

    [Fact]
    public async Task NextRunText_of_a_weekly_task_names_the_next_such_day()
    {
        using var t = new TempHome();
        var now = DateTime.Now;
        var tomorrow = now.Date.AddDays(1);
        // Tomorrow's weekday at 12:00 is the next run whatever the time is now.
        await Draft("Demain", tomorrow.DayOfWeek).SaveAsync();
        // Today's weekday at 00:00 has already passed: the next one is a week away.
        await Draft("Semaine", now.DayOfWeek, "00:00").SaveAsync();
        var nextWeek = now.Date.AddDays(7);

        // A fresh view model reads the tasks back from the store, in the order they were saved.
        var items = new SchedulerViewModel().Items;
        // The first of the month is written "1er", other days as plain numbers.
        static string Day(DateTime d) => d.Day == 1 ? "1er" : d.Day.ToString();
        Assert.StartsWith($"Prochaine exécution : {FrenchDays[(int)tomorrow.DayOfWeek]} {Day(tomorrow)} ", items[0].NextRunText);
        Assert.StartsWith($"Prochaine exécution : {FrenchDays[(int)nextWeek.DayOfWeek]} {Day(nextWeek)} ", items[1].NextRunText);
        Assert.EndsWith("à 00:00", items[1].NextRunText);
    }
}
