/*
 * Sets the main view model as the window's data context, disposes it asynchronously when the
 * window closes, and copies a button's string Tag to the clipboard with brief "Copied" feedback.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using TachoCardBridge.App.ViewModels;

namespace TachoCardBridge.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _model = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _model;
        Closed += async (_, _) => await _model.DisposeAsync();
    }

    /// <summary>
    /// Only a Button whose Tag is a non-empty string starts a copy, and the label is set to "Copy"
    /// after 1200 ms, whatever it read before.
    /// </summary>
    private async void OnCopyCardId(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string generation } || string.IsNullOrEmpty(generation)) return;
        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;

        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateText(generation));
        await clipboard.SetDataAsync(data);
        if (sender is Button b) { b.Content = "Copied"; await System.Threading.Tasks.Task.Delay(1200); b.Content = "Copy"; }
    }
}
