/*
 * Starts the desktop application. It reads the command-line arguments, deletes the database files
 * when the only argument is "--reset", and registers singletons in a dependency-injection
 * container. It then applies the saved theme and starts a background purge of cached thumbnails.
 * Finally it builds the main window and view model and starts the session with an optional file or
 * folder path. Theme changes raised by the view model come back through ApplyTheme.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.Services;
using SolnoLix.Services.Sources;
using SolnoLix.ViewModels;
using SolnoLix.Views;

namespace SolnoLix;

public class App : Application
{
    public IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var arg = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Args;
        // Reset is checked before the container is built, so the files are deleted before any
        // service is resolved.
        bool isReset = IsResetArg(arg);

        if (isReset)
        {
            AppDatabase.DeleteDatabaseFiles();
            // continue to load defaults
        }

        var collection = new ServiceCollection();
        ConfigureServices(collection);

        Services = collection.BuildServiceProvider();

        var settings = Services.GetRequiredService<AppSettings>();

        ApplyTheme(settings.Theme);

        var thumbCacheRepo = Services.GetRequiredService<SolnoLix.Data.ThumbnailCacheRepository>();
        // The purge is not awaited, and any exception it throws is swallowed, so startup never
        // waits on it or fails because of it.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try { thumbCacheRepo.PurgeOrphansNotInLibrary(); } catch { /* ignore */ }
        });

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // On reset the only argument is "--reset", so there is no file to open.
            string? initialFile = isReset ? null : ResolveInitialFileArg(desktop.Args);
            var vm = Services.GetRequiredService<MainWindowViewModel>();

            vm.ThemeApplyRequested += ApplyTheme;

            var window = new MainWindow(vm, settings);

            desktop.MainWindow = window;

            desktop.ShutdownRequested += (_, _) =>
            {
                vm.SaveAllOnShutdown();
            };

            // The call is not awaited, so setup finishes while the session loads.
            vm.InitializeSessionAsync(initialFile);
        }

        base.OnFrameworkInitializationCompleted();
    }

    public void ApplyTheme(string theme)
    {
        // Only "light", in any letter case, selects Light; every other value, including null or
        // unknown strings, gives Dark.
        RequestedThemeVariant = string.Equals(theme, "light", StringComparison.OrdinalIgnoreCase)
            ? Avalonia.Styling.ThemeVariant.Light
            : Avalonia.Styling.ThemeVariant.Dark;
    }

    private static bool IsResetArg(string[]? args)
    {
        return args != null &&
               args.Length == 1 &&
               string.Equals(args[0], "--reset", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts exactly one argument that resolves to an existing directory, or to an existing file
    /// that ComicSourceHelpers accepts; "book.cbz" becomes its absolute path under the working
    /// directory. A malformed path throws in GetFullPath and yields null.
    /// </summary>
    private static string? ResolveInitialFileArg(string[]? args)
    {
        if (args == null || args.Length != 1)
        {
            return null;
        }

        if (IsResetArg(args))
        {
            return null;
        }

        try
        {
            var fullPath = System.IO.Path.GetFullPath(args[0]);
            if ((System.IO.File.Exists(fullPath) && ComicSourceHelpers.IsSupportedComicFile(fullPath)) || System.IO.Directory.Exists(fullPath))
            {
                return fullPath;
            }
        }
        catch
        {
        }

        return null;
    }

    internal static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<AppDatabase>();
        services.AddSingleton<SettingsRepository>();
        services.AddSingleton<LibraryRepository>();
        services.AddSingleton<ThumbnailCacheRepository>();
        services.AddSingleton<SessionRepository>();

        // Settings are loaded once, when first requested, and the same instance is shared after
        // that.
        services.AddSingleton<AppSettings>(sp => sp.GetRequiredService<SettingsRepository>().Load());

        services.AddSingleton<LocalizationService>();
        services.AddSingleton<ImageProcessingService>();
        services.AddSingleton<CbzExportService>();

        services.AddSingleton<LibraryViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<HelpDialogViewModel>();
        services.AddSingleton<ExportDialogViewModel>();
        services.AddSingleton<MainWindowViewModel>();
    }
}
