/*
 * Drives the headless main window for view tests. A test shows the window built from the DI
 * container, locates controls in its visual tree, presses the mouse at their centres, and pumps
 * the dispatcher and render timer between steps. Until polls a condition while pumping. ColorAt
 * reads one pixel from a captured frame to check what was drawn.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SolnoLix.Models;
using SolnoLix.ViewModels;
using SolnoLix.Views;

namespace SolnoLix.Tests;

internal static class ViewTestHelpers
{
    public static MainWindow ShowMainWindow(IServiceProvider services)
    {
        var window = new MainWindow(services.GetRequiredService<MainWindowViewModel>(), services.GetRequiredService<AppSettings>());
        window.Show();
        return window;
    }

    /// <summary>
    /// First throws when nothing matches; a null match accepts the first visual of type T.
    /// </summary>
    public static T Find<T>(this Visual root, Func<T, bool>? match = null) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().First(v => match?.Invoke(v) ?? true);

    /// <summary>
    /// TranslatePoint gives null when the control is not in root's tree, and the forced Value then
    /// throws.
    /// </summary>
    public static Point CenterIn(this Control control, Visual root) =>
        control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), root)!.Value;

    public static void Click(this Window window, Control control)
    {
        var p = control.CenterIn(window);
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        Settle();
    }

    /// <summary>Runs what the dispatcher has queued and lays the windows out again.</summary>
    public static void Settle()
    {
        // Queued jobs run first so pending changes are in place before the tick renders. The
        // second pass runs anything that rendering queued.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Waits, running the dispatcher, until the condition holds or five seconds pass.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // 250 checks 20 ms apart make the five seconds. The condition is checked once more for the
        // assertion.
        for (int i = 0; i < 250 && !condition(); i++)
        {
            await Task.Delay(20);
            Settle();
        }
        Assert(condition());
    }

    private static void Assert(bool ok) => Xunit.Assert.True(ok, "condition not reached in time");

    /// <summary>The colour the window shows at the centre of a control, as (R, G, B).</summary>
    public static (byte R, byte G, byte B) ColorAt(Window window, Control control)
    {
        var p = control.CenterIn(window);
        using var frame = window.CaptureRenderedFrame()!;
        using var fb = frame.Lock();
        // Pixels are 4 bytes and rows are RowBytes apart. For example, (10, 5) with RowBytes 800
        // reads at offset 4040.
        var pixel = Marshal.ReadInt32(fb.Address + (int)p.Y * fb.RowBytes + (int)p.X * 4);
        byte c0 = (byte)pixel, c1 = (byte)(pixel >> 8), c2 = (byte)(pixel >> 16);
        // On little-endian memory c0 is the first byte: R for Rgba8888, otherwise taken as B of a
        // BGRA layout.
        return fb.Format == Avalonia.Platform.PixelFormat.Rgba8888 ? (c0, c1, c2) : (c2, c1, c0);
    }
}
