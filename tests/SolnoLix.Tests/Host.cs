using Microsoft.Extensions.DependencyInjection;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.Services;
using SolnoLix.ViewModels;

namespace SolnoLix.Tests;

/// <summary>The program's services, joined as App joins them, on the test's own database.</summary>
public static class Host
{
    public static IServiceProvider Build(TestData data)
    {
        var services = new ServiceCollection();
        services.AddSingleton(new AppDatabase(data.DbPath));
        services.AddSingleton<SettingsRepository>();
        services.AddSingleton<LibraryRepository>();
        services.AddSingleton<ThumbnailCacheRepository>();
        services.AddSingleton<SessionRepository>();
        services.AddSingleton<AppSettings>(sp => sp.GetRequiredService<SettingsRepository>().Load());
        services.AddSingleton<LocalizationService>();
        services.AddSingleton<ImageProcessingService>();
        services.AddSingleton<CbzExportService>();
        services.AddSingleton<LibraryViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<HelpDialogViewModel>();
        services.AddSingleton<ExportDialogViewModel>();
        services.AddSingleton<MainWindowViewModel>();
        return services.BuildServiceProvider();
    }
}
