using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using LCleanerGUI.Core;
using Microsoft.Win32;

namespace LCleanerGUI.ViewModels;

/// <summary>One ready drive of the system information page.</summary>
public class DiskVM
{
    public string Name { get; set; } = "";
    public IBrush? BarBrush { get; set; }
    public double BarWidth { get; set; }
    /// <summary>Whole percent: the view prints it without a format.</summary>
    public double Percent { get; set; }
    public string Used { get; set; } = "";
    public string Free { get; set; } = "";
    public string Total { get; set; } = "";
}

/// <summary>One row of the largest processes on the system information page.</summary>
public class ProcessVM
{
    public int Pid { get; set; }
    public string User { get; set; } = "";
    public string Cpu { get; set; } = "";
    public string Memory { get; set; } = "";
    public string Command { get; set; } = "";
}

/// <summary>
/// The machine right now: OS, CPU, memory, drives and the processes using the most memory. It
/// measures once when built; the reading runs off the UI thread and is published on it.
/// </summary>
public class SystemInfoViewModel : ViewModelBase
{
    private const int ProcessCount = 15;
    private static readonly NumberFormatInfo Comma = new() { NumberDecimalSeparator = "," };
    /// <summary>
    /// Bar lengths in pixels at 100 %. The tracks are star columns the view model cannot read;
    /// these are about their widths in the 1180-px main window beside the sidebar, so a full bar
    /// stays inside its track there (a wider window leaves it short of the end).
    /// </summary>
    private const double RamTrack = 380, DiskTrack = 280;

    private string _osName = "", _kernel = "", _hostName = "", _uptime = "", _cpuModel = "";
    public string OsName { get => _osName; private set => Set(ref _osName, value); }
    public string Kernel { get => _kernel; private set => Set(ref _kernel, value); }
    public string HostName { get => _hostName; private set => Set(ref _hostName, value); }
    public string Uptime { get => _uptime; private set => Set(ref _uptime, value); }
    public string CpuModel { get => _cpuModel; private set => Set(ref _cpuModel, value); }
    private int _cpuCores;
    public int CpuCores { get => _cpuCores; private set => Set(ref _cpuCores, value); }

    private string _ramUsed = "—", _ramTotal = "—", _ramFree = "—";
    public string RamUsed { get => _ramUsed; private set => Set(ref _ramUsed, value); }
    public string RamTotal { get => _ramTotal; private set => Set(ref _ramTotal, value); }
    public string RamFree { get => _ramFree; private set => Set(ref _ramFree, value); }
    private double _ramPercent, _ramBarWidth;
    public double RamPercent { get => _ramPercent; private set => Set(ref _ramPercent, value); }
    public double RamBarWidth { get => _ramBarWidth; private set => Set(ref _ramBarWidth, value); }
    private IBrush? _ramBarBrush;
    public IBrush? RamBarBrush { get => _ramBarBrush; private set => Set(ref _ramBarBrush, value); }

    public ObservableCollection<DiskVM> Disks { get; } = new();
    public ObservableCollection<ProcessVM> Processes { get; } = new();

    public SystemInfoViewModel()
    {
        // Fire-and-forget, as the dashboard does: the page shows its placeholders until the
        // reading lands.
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        var snap = await Task.Run(Measure);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            OsName = snap.OsName; Kernel = snap.Kernel; HostName = snap.HostName; Uptime = snap.Uptime;
            CpuModel = snap.CpuModel; CpuCores = snap.CpuCores;
            var (total, available) = snap.Memory;
            if (total > 0)
            {
                // Used is derived from available, so used + free is always the total.
                long used = total - available;
                RamUsed = FileHelper.FormatSize(used);
                RamTotal = FileHelper.FormatSize(total);
                RamFree = FileHelper.FormatSize(available);
                RamPercent = used * 100.0 / total;
                RamBarWidth = RamPercent / 100 * RamTrack;
                RamBarBrush = LoadBrush(RamPercent);
            }
            Disks.Clear();
            foreach (var d in snap.Drives)
            {
                long used = d.TotalSize - d.TotalFreeSpace;
                double pct = d.TotalSize > 0 ? used * 100.0 / d.TotalSize : 0;
                Disks.Add(new DiskVM
                {
                    // Linux reports the mount point as the label too; it is shown once.
                    Name = string.IsNullOrWhiteSpace(d.Label) || d.Label == d.Name ? d.Letter : $"{d.Letter} ({d.Label})",
                    Percent = Math.Round(pct),
                    BarWidth = pct / 100 * DiskTrack,
                    BarBrush = LoadBrush(pct),
                    Used = FileHelper.FormatSize(used),
                    Free = FileHelper.FormatSize(d.FreeSpace),
                    Total = FileHelper.FormatSize(d.TotalSize)
                });
            }
            Processes.Clear();
            foreach (var p in snap.Processes) Processes.Add(p);
        });
    }

    /// <summary>Accent while there is room, warning from 70 %, danger from 90 %.</summary>
    private static IBrush LoadBrush(double percent)
        => new SolidColorBrush(Color.Parse(percent >= 90 ? "#d70015" : percent >= 70 ? "#c25100" : "#007aff"));

    private sealed record Snapshot(string OsName, string Kernel, string HostName, string Uptime, string CpuModel,
        int CpuCores, (long Total, long Available) Memory, List<DriveSnapshot> Drives, List<ProcessVM> Processes);

    private static Snapshot Measure()
    {
        var (os, kernel, cpu, cores, uptime) = FileHelper.IsWindows ? WindowsSystem() : LinuxSystem();
        return new Snapshot(os, kernel, Environment.MachineName, FormatUptime(uptime), cpu, cores,
            Machine.Memory(), FileHelper.QueryDrives(false), ProcessRows());
    }

    private static string FormatUptime(TimeSpan up)
        => up.TotalDays >= 1 ? $"{(int)up.TotalDays} j {up.Hours} h {up.Minutes} min"
            : up.TotalHours >= 1 ? $"{up.Hours} h {up.Minutes} min"
            : $"{up.Minutes} min";

    private static (string Os, string Kernel, string Cpu, int Cores, TimeSpan Uptime) WindowsSystem()
    {
        string os = RuntimeInformation.OSDescription, kernel = Environment.OSVersion.Version.ToString(3), cpu = "—";
        try
        {
            using var nt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (nt?.GetValue("ProductName") is string product)
            {
                // Windows 11 still writes "Windows 10" in ProductName; build 22000 is the first 11.
                if (Environment.OSVersion.Version.Build >= 22000) product = product.Replace("Windows 10", "Windows 11");
                os = nt.GetValue("DisplayVersion") is string release ? $"{product} {release}" : product;
            }
            if (nt?.GetValue("UBR") is int ubr) kernel += "." + ubr;
        }
        catch { }
        try
        {
            using var cpuKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            if (cpuKey?.GetValue("ProcessorNameString") is string name) cpu = name.Trim();
        }
        catch { }
        return (os, kernel, cpu, Environment.ProcessorCount, TimeSpan.FromMilliseconds(Environment.TickCount64));
    }

    private static (string Os, string Kernel, string Cpu, int Cores, TimeSpan Uptime) LinuxSystem()
    {
        string os = RuntimeInformation.OSDescription, kernel = "—", cpu = RuntimeInformation.ProcessArchitecture.ToString();
        int cores = Environment.ProcessorCount;
        var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
        try
        {
            var pretty = File.ReadLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME="));
            if (pretty != null) os = pretty["PRETTY_NAME=".Length..].Trim('"');
        }
        catch { }
        try { kernel = File.ReadAllText("/proc/sys/kernel/osrelease").Trim(); } catch { }
        try
        {
            var lines = File.ReadAllLines("/proc/cpuinfo");
            // ProcessorCount honours affinity and cgroup limits; cpuinfo lists every logical CPU.
            int count = lines.Count(l => l.StartsWith("processor"));
            if (count > 0) cores = count;
            // x86 names the chip in "model name"; some ARM kernels only give "Hardware".
            var model = lines.FirstOrDefault(l => l.StartsWith("model name")) ?? lines.FirstOrDefault(l => l.StartsWith("Hardware"));
            if (model != null) cpu = model[(model.IndexOf(':') + 1)..].Trim();
        }
        catch { }
        try
        {
            // /proc/uptime counts time spent suspended, which the tick counter does not.
            var secs = File.ReadAllText("/proc/uptime").Split(' ')[0];
            up = TimeSpan.FromSeconds(double.Parse(secs, CultureInfo.InvariantCulture));
        }
        catch { }
        return (os, kernel, cpu, cores, up);
    }

    /// <summary>
    /// The largest processes with their CPU use over half a second, as a share of the whole
    /// machine (all cores), the way the Windows task manager counts it.
    /// </summary>
    private static List<ProcessVM> ProcessRows()
    {
        var top = Machine.TopProcesses(ProcessCount);
        var first = top.Select(p => CpuTime(p.Pid)).ToList();
        var clock = Stopwatch.StartNew();
        Thread.Sleep(500);
        var second = top.Select(p => CpuTime(p.Pid)).ToList();
        double wall = clock.Elapsed.TotalMilliseconds * Environment.ProcessorCount;
        return top.Select((p, i) => new ProcessVM
        {
            Pid = p.Pid,
            User = p.User,
            Cpu = first[i] is { } a && second[i] is { } b
                ? ((b - a).TotalMilliseconds * 100 / wall).ToString("0.0", Comma) + " %"
                : "—",
            Memory = FileHelper.FormatSize(p.Memory),
            Command = p.Command
        }).ToList();
    }

    /// <summary>Null when the process is gone or its times cannot be read (protected on Windows).</summary>
    private static TimeSpan? CpuTime(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.TotalProcessorTime; }
        catch { return null; }
    }
}

/// <summary>One process as the system information and optimizer pages list it.</summary>
/// <param name="IsSystem">
/// Belongs to the system rather than to the user: owned by another account (unknown owners count
/// as another), PID 1 or a kernel thread on Linux, PID 0–4 or session 0 (services) on Windows.
/// </param>
public sealed record ProcInfo(int Pid, string Name, long Memory, string User, string Command, bool IsSystem);

/// <summary>
/// Memory and process readings shared by the system information and optimizer pages: /proc on
/// Linux; GlobalMemoryStatusEx, System.Diagnostics.Process and CIM (owner, command line) on
/// Windows.
/// </summary>
public static class Machine
{
    /// <summary>Physical memory in bytes, total and available; (0, 0) when it cannot be read.</summary>
    public static (long Total, long Available) Memory()
    {
        if (FileHelper.IsWindows)
        {
            // The dashboard's own call: dwLength must be the struct size.
            var mem = new DashboardViewModel.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<DashboardViewModel.MEMORYSTATUSEX>() };
            return DashboardViewModel.GlobalMemoryStatusEx(ref mem) ? ((long)mem.ullTotalPhys, (long)mem.ullAvailPhys) : (0, 0);
        }
        try
        {
            long total = 0, available = -1;
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal:")) total = Kb(line);
                // MemAvailable counts the reclaimable cache as free, as Windows' "available" does.
                else if (line.StartsWith("MemAvailable:")) available = Kb(line);
            }
            return total > 0 && available >= 0 ? (total, available) : (0, 0);
        }
        catch { return (0, 0); }
    }

    /// <summary>The processes holding the most memory (resident set / working set), largest first.</summary>
    public static List<ProcInfo> TopProcesses(int count)
        => FileHelper.IsWindows ? WindowsTop(count) : LinuxTop(count);

    /// <summary>A fresh reading of one process; null when it no longer runs.</summary>
    public static ProcInfo? Find(int pid)
    {
        if (FileHelper.IsWindows)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                return WindowsDetails([(pid, p.ProcessName, p.WorkingSet64, p.SessionId)]).FirstOrDefault();
            }
            catch { return null; }
        }
        var s = LinuxStatus(pid);
        return s == null ? null : LinuxInfo(s.Value, Users(), CurrentUid());
    }

    private readonly record struct LinuxProc(int Pid, string Name, int Uid, long Rss, bool Kernel);

    private static List<ProcInfo> LinuxTop(int count)
    {
        var procs = new List<LinuxProc>();
        try
        {
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
                if (int.TryParse(Path.GetFileName(dir), out var pid) && LinuxStatus(pid) is { Kernel: false } s)
                    procs.Add(s);
        }
        catch { }
        var users = Users();
        int me = CurrentUid();
        return procs.OrderByDescending(p => p.Rss).Take(count).Select(p => LinuxInfo(p, users, me)).ToList();
    }

    /// <summary>Name, effective owner and resident memory from /proc/PID/status; null once the process is gone.</summary>
    private static LinuxProc? LinuxStatus(int pid)
    {
        try
        {
            string name = ""; int uid = -1; long rss = -1;
            foreach (var line in File.ReadLines($"/proc/{pid}/status"))
            {
                if (line.StartsWith("Name:")) name = line[5..].Trim();
                // A zombie has already ended; it only waits for its parent to collect it.
                else if (line.StartsWith("State:") && line.Contains("zombie")) return null;
                // Uid: real, effective, saved, filesystem; ps shows the effective one.
                else if (line.StartsWith("Uid:")) uid = int.Parse(line.Split('\t', StringSplitOptions.RemoveEmptyEntries)[2]);
                else if (line.StartsWith("VmRSS:")) rss = Kb(line);
            }
            // Kernel threads have no memory map of their own, hence no VmRSS line.
            return new LinuxProc(pid, name, uid, Math.Max(rss, 0), rss < 0);
        }
        catch { return null; }
    }

    private static ProcInfo LinuxInfo(LinuxProc p, Dictionary<int, string> users, int me)
    {
        string command = "";
        try
        {
            // Arguments are separated by NUL bytes; kernel threads have none.
            command = string.Join(' ', File.ReadAllText($"/proc/{p.Pid}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries));
        }
        catch { }
        if (command.Length == 0) command = $"[{p.Name}]";
        var user = users.TryGetValue(p.Uid, out var n) ? n : p.Uid.ToString();
        return new ProcInfo(p.Pid, p.Name, p.Rss, user, command, p.Pid == 1 || p.Kernel || p.Uid != me);
    }

    private static int CurrentUid() => LinuxStatus(Environment.ProcessId)?.Uid ?? -2;

    /// <summary>UID → account name from /etc/passwd.</summary>
    private static Dictionary<int, string> Users()
    {
        var users = new Dictionary<int, string>();
        try
        {
            foreach (var line in File.ReadLines("/etc/passwd"))
            {
                var f = line.Split(':');
                if (f.Length > 2 && int.TryParse(f[2], out var uid)) users.TryAdd(uid, f[0]);
            }
        }
        catch { }
        return users;
    }

    private static long Kb(string line)
        => long.Parse(line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;

    private static List<ProcInfo> WindowsTop(int count)
    {
        var procs = new List<(int Pid, string Name, long Memory, int Session)>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
                try { procs.Add((p.Id, p.ProcessName, p.WorkingSet64, p.SessionId)); } catch { }
        }
        return WindowsDetails(procs.OrderByDescending(p => p.Memory).Take(count).ToList());
    }

    /// <summary>
    /// Adds owner and command line from one CIM query. When it fails the owner stays unknown, so
    /// every row counts as a system process and none can be ended.
    /// </summary>
    private static List<ProcInfo> WindowsDetails(List<(int Pid, string Name, long Memory, int Session)> procs)
    {
        var details = new Dictionary<int, (string Domain, string User, string Command)>();
        if (procs.Count > 0)
        {
            var filter = string.Join(" OR ", procs.Select(p => "ProcessId=" + p.Pid));
            var output = FileHelper.RunPS(
                $"Get-CimInstance Win32_Process -Filter '{filter}' | ForEach-Object {{\n" +
                "  $o = Invoke-CimMethod -InputObject $_ -MethodName GetOwner -ErrorAction SilentlyContinue\n" +
                "  \"{0}`t{1}`t{2}`t{3}\" -f $_.ProcessId, $o.Domain, $o.User, $_.CommandLine\n}", 30000);
            foreach (var line in output.Split('\n'))
            {
                var f = line.TrimEnd('\r').Split('\t', 4);
                if (f.Length == 4 && int.TryParse(f[0], out var pid)) details[pid] = (f[1], f[2], f[3]);
            }
        }
        return procs.Select(p =>
        {
            details.TryGetValue(p.Pid, out var d);
            bool mine = d.User is { Length: > 0 }
                && string.Equals(d.User, Environment.UserName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.Domain, Environment.UserDomainName, StringComparison.OrdinalIgnoreCase);
            return new ProcInfo(p.Pid, p.Name, p.Memory, d.User is { Length: > 0 } ? d.User : "—",
                d.Command is { Length: > 0 } ? d.Command : p.Name, p.Pid <= 4 || p.Session == 0 || !mine);
        }).ToList();
    }
}
