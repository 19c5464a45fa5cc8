using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TachoCardBridge.App;
using TachoCardBridge.App.ViewModels;
using TachoCardBridge.Protocol;
using static TachoCardBridge.Tests.VirtualReaders;

[assembly: AvaloniaTestApplication(typeof(TachoCardBridge.Tests.MainWindowTests))]

namespace TachoCardBridge.Tests;

public class MainWindowTests
{
    /// <summary>
    /// Found through the AvaloniaTestApplication attribute above; runs the real App on the headless
    /// platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Pumps the UI dispatcher between polls so posted updates and bindings run; gives up with a
    /// TimeoutException after 20 seconds.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Only effectively visible text counts, so hidden template parts can't satisfy an assertion.
    /// </summary>
    static string?[] Texts(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToArray();

    [AvaloniaFact]
    public async Task The_window_shows_each_reader_copies_a_card_ID_and_sees_the_card_go()
    {
        using var card = Insert();
        var window = new MainWindow();
        window.Show();

        await Until(() => Texts(window).Contains("D000000012345601"));
        var texts = Texts(window);
        Assert.Contains(First, texts);
        Assert.Contains(Second, texts);
        Assert.Contains("Connected", texts);
        Assert.Contains("2024-03-01", texts);
        Assert.Contains("2029-02-28", texts);

        // The copy button is the only visible button whose Tag is a string.
        var copy = window.GetVisualDescendants().OfType<Button>().Single(b => b.IsVisible && b.Tag is string);
        copy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => copy.Content is "Copied");
        Assert.Equal(SerialId, await window.Clipboard!.TryGetTextAsync());

        card.Dispose();
        // Once the card is gone, both readers show "No card".
        await Until(() => Texts(window).Count(t => t == "No card") == 2);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_card_without_Tachograph_G2_is_read_once_and_a_stopped_service_empties_the_list()
    {
        // Same local-date file name FileLog uses; writing a line first makes sure the file exists
        // before its length is taken.
        var log = Path.Combine(FileLog.Folder, $"{DateTime.Now:yyyy-MM-dd}.log");
        FileLog.Write("window test start");
        var logStart = new FileInfo(log).Length;
        using var card = Insert(number: null);
        var window = new MainWindow();
        window.Show();

        await Until(() => Texts(window).Contains("Connected"));
        // Lets scans repeat for 5 seconds; a card without Tachograph G2 must still be read only
        // once, so exactly one identification line may appear.
        var scansDone = DateTime.UtcNow.AddSeconds(5);
        await Until(() => DateTime.UtcNow > scansDone);
        // FileShare.ReadWrite lets the log be read while the app still has it open for writing.
        using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        {
            reader.BaseStream.Seek(logStart, SeekOrigin.Begin);
            Assert.Single(reader.ReadToEnd().Split('\n'), l => l.Contains($"identification '{First}'"));
        }

        // Stopping pcscd must show the service error and drop the readers; restarting it must
        // bring both readers back.
        Process.Start("pkill", ["-x", "pcscd"]).WaitForExit();
        await Until(() => Texts(window).Contains("The smart-card service can't be reached.") && !Texts(window).Contains(First));
        Process.Start("pcscd").WaitForExit();
        await Until(() => Texts(window).Contains(First) && Texts(window).Contains(Second));
        window.Close();
    }

    /// <summary>
    /// An empty slot shows "No card" unless its state is ConnectionIssue; only a connected,
    /// non-empty slot is authenticated.
    /// </summary>
    [Theory]
    [InlineData(CardStatus.ConnectionIssue, true, "Connection issue", false)]
    [InlineData(CardStatus.Connecting, true, "No card", false)]
    [InlineData(CardStatus.Connected, true, "No card", false)]
    [InlineData(CardStatus.InitializationFailed, false, "Initialization failed", false)]
    [InlineData(CardStatus.NotRegistered, false, "Not registered", false)]
    [InlineData(CardStatus.Connected, false, "Connected", true)]
    public void CardRow_status_follows_the_slot(CardStatus state, bool empty, string text, bool authenticated)
    {
        var row = new CardRow(new CardSlot { State = state, IsEmpty = empty }, 1);
        Assert.Equal(text, row.StatusText);
        Assert.Equal(authenticated, row.IsAuthenticated);
    }
}
