using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Sending.Client.Services;
using Sending.Common.Audio;

namespace Sending.Client.Desktop;

class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Registration runs before the Avalonia app is built and started.
        App.ConfigureServices(RegisterServices);
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// The app's registrations, kept apart from Main so tests build the app with the same ones.
    /// </summary>
    internal static void RegisterServices(IServiceCollection services)
    {
        // One client data service instance is shared by all consumers.
        services.AddSingleton<IClientDataService, ClientDataService>();
        services.AddTransient<IAudioCapture>(_ => new SoundFlowCapture());
        services.AddTransient<IAudioPlayback>(_ => new SoundFlowPlayback());
        // The manager is a singleton but gets factories, so each call makes a new capture or
        // playback instance and disposes it; resolved from the root provider, each would be kept
        // until exit.
        services.AddSingleton<IAudioDeviceManager>(_ => new AudioDeviceManager(
            () => new SoundFlowCapture(),
            () => new SoundFlowPlayback()));
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
