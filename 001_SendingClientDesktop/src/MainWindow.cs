using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Sending.Client.Services;
using Sending.Common.Audio;

namespace Sending.Client;

/// <summary>
/// Picks the input and output devices; each pick goes straight into the shared AudioSettings so
/// every other screen sees it.
/// </summary>
public sealed class MainWindow : Window
{
    public MainWindow(IAudioDeviceManager deviceManager, IClientDataService clientData)
    {
        Title = "Sending";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        var settings = clientData.AudioSettings;
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Input device" },
                CreatePicker(deviceManager.GetInputDevices(), settings.InputDeviceId, id => settings.InputDeviceId = id),
                new TextBlock { Text = "Output device" },
                CreatePicker(deviceManager.GetOutputDevices(), settings.OutputDeviceId, id => settings.OutputDeviceId = id),
            }
        };
    }

    /// <summary>
    /// Preselects the stored device, else the default one, before listening, so only a user's
    /// pick is stored.
    /// </summary>
    private static ComboBox CreatePicker(IReadOnlyList<AudioDevice> devices, string? selectedId, Action<string> store)
    {
        var picker = new ComboBox
        {
            ItemsSource = devices,
            DisplayMemberBinding = new Binding(nameof(AudioDevice.Name)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedItem = devices.FirstOrDefault(d => d.Id == selectedId) ?? devices.FirstOrDefault(d => d.IsDefault)
        };
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is AudioDevice device)
                store(device.Id);
        };
        return picker;
    }
}
