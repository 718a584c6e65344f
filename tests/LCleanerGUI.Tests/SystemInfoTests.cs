using System.Diagnostics;
using System.Globalization;
using Avalonia.Headless.XUnit;
using LCleanerGUI.Core;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Tests;

public class SystemInfoTests
{
    [AvaloniaFact]
    public async Task Ram_figures_add_up_and_this_process_is_listed_when_among_the_largest()
    {
        var vm = new SystemInfoViewModel();
        await vm.RefreshAsync();

        long total = long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        Assert.Equal(FileHelper.FormatSize(total), vm.RamTotal);
        var (used, usedUnit) = Parse(vm.RamUsed);
        var (free, freeUnit) = Parse(vm.RamFree);
        // Each figure is rounded to a tenth of its own unit.
        double slack = 0.05 * (usedUnit + freeUnit + Parse(vm.RamTotal).Unit);
        Assert.InRange(used + free, total - slack, total + slack);
        Assert.InRange(vm.RamPercent, (used - slack) * 100 / total, (used + slack) * 100 / total);

        // Listed for sure when fewer processes than the list holds come anywhere near its size.
        using var self = Process.GetCurrentProcess();
        long mine = self.WorkingSet64;
        // Processes using more than half this one's working set could push it off the list.
        int rivals = Process.GetProcesses().Count(p => p.Id != self.Id && WorkingSet(p) > mine / 2);
        if (rivals < vm.Processes.Count)
        {
            var row = Assert.Single(vm.Processes, p => p.Pid == Environment.ProcessId);
            Assert.Equal(Environment.UserName, row.User);
            Assert.Contains("testhost", row.Command);
            Assert.EndsWith(" %", row.Cpu);
        }
    }

    static long WorkingSet(Process p)
    {
        // A process that exited or cannot be read counts as 0; each Process from GetProcesses is
        // disposed here.
        using (p) try { return p.WorkingSet64; } catch { return 0; }
    }

    /// <summary>"688,9 Mo" → its bytes and the bytes of one unit.</summary>
    static (double Bytes, double Unit) Parse(string size)
    {
        var parts = size.Split(' ');
        // Position in the list gives the power of 1024: "Mo" → 1024².
        double unit = Math.Pow(1024, Array.IndexOf(["o", "Ko", "Mo", "Go", "To"], parts[1]));
        // The sizes are written with a decimal comma.
        return (double.Parse(parts[0], new NumberFormatInfo { NumberDecimalSeparator = "," }) * unit, unit);
    }
}
