using Avalonia;
using Avalonia.Headless;
using LCleanerGUI;

[assembly: AvaloniaTestApplication(typeof(LCleanerGUI.Tests.TestApp))]
// Tests point HOME and TMPDIR at their own folders: they must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LCleanerGUI.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A temporary HOME and TMPDIR for one test; both are put back and deleted on Dispose.</summary>
public sealed class TempHome : IDisposable
{
    readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    readonly string? _tmp = Environment.GetEnvironmentVariable("TMPDIR");
    public string Root { get; } = Directory.CreateTempSubdirectory("lct-").FullName;
    public string Home => Path.Combine(Root, "home");
    public string Tmp => Path.Combine(Root, "tmp");

    public TempHome()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Tmp);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("TMPDIR", Tmp + "/");
    }

    /// <summary>Writes a file of the given size under the temp home and returns its path.</summary>
    public string File(string relative, int size = 100)
    {
        var path = Path.Combine(Home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("TMPDIR", _tmp);
        try { Directory.Delete(Root, true); } catch { }
    }
}
