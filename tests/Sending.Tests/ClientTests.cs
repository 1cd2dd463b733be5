/*
 * Starts the desktop client headless with the real service registrations and checks that the main
 * window lists the machine's devices and writes each pick into the shared AudioSettings. The
 * assembly attribute below makes Avalonia's headless runner call BuildAvaloniaApp to create the
 * app the tests run in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using Sending.Client;
using Sending.Client.Desktop;
using Sending.Client.Services;
using Sending.Common.Audio;

[assembly: AvaloniaTestApplication(typeof(Sending.Tests.ClientTests))]

namespace Sending.Tests;

public sealed class ClientTests
{
    /// <summary>
    /// Builds the app headless with the registrations that Program.Main makes.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        // The registration must be queued before the app starts, because App builds its provider
        // only in OnFrameworkInitializationCompleted.
        App.ConfigureServices(Program.RegisterServices);
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    [AvaloniaFact]
    public void MainWindowListsDevicesAndStoresPicks()
    {
        var app = (App)Application.Current!;
        var window = app.CreateMainWindow();
        window.Show();
        Assert.Equal("Sending", window.Title);

        // MainWindow adds the input picker before the output picker, so index 0 is input and 1 is
        // output.
        var pickers = window.GetLogicalDescendants().OfType<ComboBox>().ToList();
        using var capture = new SoundFlowCapture();
        using var playback = new SoundFlowPlayback();
        var inputs = capture.GetInputDevices();
        var outputs = playback.GetOutputDevices();
        Assert.NotEmpty(inputs);
        Assert.Equal(inputs, pickers[0].Items.Cast<AudioDevice>());
        Assert.Equal(outputs, pickers[1].Items.Cast<AudioDevice>());

        // Setting SelectedIndex raises SelectionChanged, which is the only path that stores an id.
        pickers[0].SelectedIndex = inputs.Count - 1;
        pickers[1].SelectedIndex = outputs.Count - 1;
        // The window and this lookup must get the same IClientDataService instance for the stored
        // ids to be visible here.
        var settings = app.Services!.GetRequiredService<IClientDataService>().AudioSettings;
        Assert.Equal(inputs[^1].Id, settings.InputDeviceId);
        Assert.Equal(outputs[^1].Id, settings.OutputDeviceId);
        window.Close();

        // A window opened later preselects the stored devices.
        var reopened = app.CreateMainWindow().GetLogicalDescendants().OfType<ComboBox>().ToList();
        // A new window reads the stored ids and preselects those devices instead of the defaults.
        Assert.Equal(inputs[^1], reopened[0].SelectedItem);
        Assert.Equal(outputs[^1], reopened[1].SelectedItem);
    }
}
