using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;
using Sending.Client.Services;
using Sending.Common.Audio;

namespace Sending.Client;

/// <summary>
/// Keeps the registrations made before Avalonia starts and builds the service provider only once
/// the framework is initialised, so no service is created too early.
/// </summary>
public sealed class App : Application
{
    private static Action<IServiceCollection>? _configureServices;

    public IServiceProvider? Services { get; private set; }

    public static void ConfigureServices(Action<IServiceCollection> configure)
    {
        _configureServices += configure;
    }

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var services = new ServiceCollection();
        _configureServices?.Invoke(services);
        Services = services.BuildServiceProvider();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateMainWindow();

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The main window with its services resolved from the provider built at initialisation.
    /// </summary>
    public Window CreateMainWindow()
    {
        var services = Services ?? throw new InvalidOperationException("The framework is not initialised yet.");
        return new MainWindow(
            services.GetRequiredService<IAudioDeviceManager>(),
            services.GetRequiredService<IClientDataService>());
    }
}
