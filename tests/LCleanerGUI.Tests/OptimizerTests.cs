using System.Diagnostics;
using Avalonia.Headless.XUnit;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Tests;

public class OptimizerTests
{
    [AvaloniaFact]
    public async Task A_child_process_is_ended_and_system_processes_keep_the_lock()
    {
        using var child = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        try
        {
            var vm = new OptimizerViewModel();
            // The list holds the largest programs, which a sleep is not: its row is built the way
            // the list builds one.
            var row = new ProcItemVM(Machine.Find(child.Id)!);
            Assert.True(row.CanEnd);

            await vm.EndProcessAsync(row);
            Assert.True(child.WaitForExit(5000));
            Assert.StartsWith("✓ sleep terminé", vm.Status);
            Assert.NotEmpty(vm.Processes);
            Assert.False(vm.IsBusy);

            // The stale row ends nothing on a second click.
            await vm.EndProcessAsync(row);
            Assert.Equal($"sleep (PID {child.Id}) ne tourne plus.", vm.Status);

            Assert.False(new ProcItemVM(Machine.Find(1)!).CanEnd);
            Assert.False(new ProcItemVM(Machine.Find(Environment.ProcessId)!).CanEnd);

            await vm.GameModeAsync();
            Assert.Equal("Le mode Jeu nécessite Windows.", vm.Status);
            Assert.True(vm.HasStatus);
        }
        finally
        {
            if (!child.HasExited) child.Kill();
        }
    }
}
