/*
 * Entry point: configures Avalonia with platform detection, the Inter font and Warning-level trace
 * logging, then runs the desktop lifetime.
 */
using System;
using Avalonia;
using Avalonia.Logging;

namespace SolnoLix;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
