using Microsoft.Extensions.DependencyInjection;
using SolnoLix.Data;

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
