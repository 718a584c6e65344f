using LCleanerGUI.Core;

namespace LCleanerGUI.Tests;

public class FileHelperTests
{
    [Fact]
    public void FormatSize_switches_unit_at_each_boundary()
    {
        Assert.Equal("1023 o", FileHelper.FormatSize(1023));
        Assert.Equal("1 Ko", FileHelper.FormatSize(1024));
        Assert.Equal("1,5 Ko", FileHelper.FormatSize(1536));
        Assert.Equal("1 Mo", FileHelper.FormatSize(1L << 20));
        Assert.Equal("1 Go", FileHelper.FormatSize(1L << 30));
        Assert.Equal("1 To", FileHelper.FormatSize(1L << 40));
    }

    [Fact]
    public void DeleteMeasured_empties_a_tree_keeps_its_root_and_skips_what_it_cannot_delete()
    {
        using var t = new TempHome();
        var root = Path.Combine(t.Home, "cache");
        t.File("cache/a.bin", 100);
        t.File("cache/sub/b.bin", 250);
        var locked = t.File("cache/locked/c.bin", 40);
        using (Undeletable(locked))
        {
            var report = FileHelper.DeleteMeasured(root);
            Assert.True(Directory.Exists(root));
            Assert.False(Directory.Exists(Path.Combine(root, "sub")));
            Assert.True(File.Exists(locked));
            Assert.Equal(new DeleteReport(2, 350), report);
        }

        var single = t.File("one.txt", 10);
        Assert.Equal(new DeleteReport(1, 10), FileHelper.DeleteMeasured(single));
        Assert.Equal(default, FileHelper.DeleteMeasured(single));
    }

    /// <summary>Makes a file impossible to delete until disposed: immutable for root, a read-only folder otherwise.</summary>
    static IDisposable Undeletable(string file)
    {
        if (Environment.IsPrivilegedProcess)
        {
            Chattr("+i", file);
            return new Undo(() => Chattr("-i", file));
        }
        var dir = Path.GetDirectoryName(file)!;
        File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return new Undo(() => File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute));
    }

    static void Chattr(string flag, string file) => System.Diagnostics.Process.Start("chattr", new[] { flag, file })!.WaitForExit();

    sealed class Undo(Action undo) : IDisposable { public void Dispose() => undo(); }

    [Fact]
    public void SafeFiles_goes_past_a_folder_it_cannot_read_and_does_not_follow_links()
    {
        using var t = new TempHome();
        var root = Path.Combine(t.Home, "r");
        t.File("r/a.txt");
        foreach (var d in new[] { "x", "y", "z" }) t.File($"r/{d}/{d}.txt");
        t.File("elsewhere/c.txt");
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.Combine(t.Home, "elsewhere"));
        // Subfolders are read last-listed first; the second one to be read vanishes before its turn
        // (the same failure as an unreadable folder, whoever runs the test).
        var order = Directory.GetDirectories(root).Where(d => !d.EndsWith("link")).Reverse().ToList();

        var seen = new List<string>();
        foreach (var f in FileHelper.SafeFiles(root))
        {
            seen.Add(Path.GetFileName(f));
            if (seen.Count == 2) Directory.Delete(order[1], true);
        }

        Assert.Equal(new[] { "a.txt", Path.GetFileName(order[0]) + ".txt", Path.GetFileName(order[2]) + ".txt" }, seen);
        Assert.Empty(FileHelper.SafeFiles(Path.Combine(t.Home, "missing")));
    }

    [Fact]
    public void RunPS_gives_empty_output_off_Windows()
    {
        Assert.False(FileHelper.IsWindows);
        Assert.Equal("", FileHelper.RunPS("Write-Output 'x'", 5000));
    }
}
