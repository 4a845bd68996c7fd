using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(SolnoLix.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SolnoLix.Tests;

/// <summary>
/// The program's own App, built as Program builds it, on Avalonia's headless platform with Skia
/// drawing. The config folder points at a temporary directory first, so the database App opens is
/// a test one.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("solnolix-config-").FullName);
        return Program.BuildAvaloniaApp()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
