using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(SolnoLix.Tests.TestApp))]

namespace SolnoLix.Tests;

/// <summary>Avalonia's headless platform with Skia drawing, for the tests that need bitmaps or views.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
