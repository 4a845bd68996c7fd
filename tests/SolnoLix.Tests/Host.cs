using Microsoft.Extensions.DependencyInjection;
using SolnoLix.Data;
using SolnoLix.ViewModels;

namespace SolnoLix.Tests;

/// <summary>The program's services, joined by App.ConfigureServices, on the test's own database.</summary>
public static class Host
{
    public static IServiceProvider Build(TestData data)
    {
        var services = new ServiceCollection();
        App.ConfigureServices(services);
        services.AddSingleton(new AppDatabase(data.DbPath));
        return services.BuildServiceProvider();
    }
}

/// <summary>A test with its own files, the program's services on them, and its main view model.</summary>
public abstract class ProgramTest : IDisposable
{
    protected readonly TestData _data = new();
    protected readonly IServiceProvider _services;
    protected readonly MainWindowViewModel _vm;

    protected ProgramTest()
    {
        _services = Host.Build(_data);
        _vm = _services.GetRequiredService<MainWindowViewModel>();
    }

    public void Dispose() => _data.Dispose();
}
