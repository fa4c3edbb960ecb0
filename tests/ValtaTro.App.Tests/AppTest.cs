using Avalonia;
using Xunit;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ValtaTro.Kiosk;
using ValtaTro.Mobile;
using ValtaTro.Mobile.ViewModels;
using ValtaTro.Mobile.Views;
using Warehouse.Business;
using Warehouse.Business.Entities;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValtaTro.App.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ValtaTro.Mobile.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>What the app asked of its platform, with a version and a fingerprint of its own.</summary>
public sealed class RecordingHost : IPlatformHost
{
    public List<string> Opened { get; } = new();
    /// <summary>The files the app saved, by the name's first part (the stamp at the end is left out).</summary>
    public Dictionary<string, string> Saved { get; } = new();
    public void OpenPuesto(string url, bool pin) => Opened.Add(url);
    public void OpenWeb(string url, bool pin) => Opened.Add(url);
    public void OpenLink(string url) => Opened.Add(url);
    public void OpenPdf(byte[] pdf, string name) => Opened.Add(name);
    public void ShareText(string text, string name) => Opened.Add(text);
    public Task<bool> SaveFile(byte[] bytes, string name)
    {
        // The last 15 characters are dropped. A 20-character name is saved under its first 5; a
        // name of 15 characters or fewer is kept whole.
        Saved[name.Length > 15 ? name[..^15] : name] = System.Text.Encoding.UTF8.GetString(bytes);
        return Task.FromResult(true);
    }
    public Task<byte[]?> PickFile(string extension) => Task.FromResult<byte[]?>(null);
    public Task<IReadOnlyList<UsbPrinter>> ListUsbPrintersAsync() => Task.FromResult<IReadOnlyList<UsbPrinter>>(Array.Empty<UsbPrinter>());
    public Task<IReadOnlyList<BluetoothPeer>> ListBluetoothPeersAsync() => Task.FromResult<IReadOnlyList<BluetoothPeer>>(Array.Empty<BluetoothPeer>());
    // Code 0: no release manifest is asked for.
    public (string Version, long Code) AppVersion => ("1.0.0", 0);
    public string DeviceFingerprint => "test-device";
    public string? PlatformDownloadUrl => "https://www.synevik.cloud/valtatro/download";
}

/// <summary>
/// One headless Avalonia for the run. Each test has its own VALTATRO_DATA folder, a recording
/// platform host, and the app's window as App builds it.
/// </summary>
public abstract class AppTest : IDisposable
{
    /// <summary>
    /// A single headless session serves the whole assembly. Parallel runs are off because the
    /// environment variables, PlatformHost.Current and the shift statics are shared by the whole
    /// process.
    /// </summary>
    static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.StartNew(typeof(TestApp), AvaloniaTestIsolationLevel.PerAssembly);

    /// <summary>
    /// Every test gets a new, empty data folder.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "valtatro-app", Guid.NewGuid().ToString("N"));
    protected readonly RecordingHost Host = new();
    protected MobileSettings Settings = null!;
    protected MainViewModel Main = null!;
    protected MainWindow Window = null!;

    protected AppTest()
    {
        Environment.SetEnvironmentVariable(StoragePaths.DataFolderVariable, Folder);
        // VALTATRO_START is cleared so that no value left in the environment changes how the app
        // starts.
        Environment.SetEnvironmentVariable("VALTATRO_START", null);
        Directory.CreateDirectory(Folder);
        PlatformHost.Current = Host;
    }

    /// <summary>A terminal set up without a central, as the first run leaves it.</summary>
    protected static User Prepare()
    {
        KioskDatabase.Open(_ => { });
        return FirstRun.Complete("Ana", "Bar Pepe");
    }

    /// <summary>
    /// This runs the test on the session's UI thread and blocks until it ends. Exceptions come out
    /// through GetResult.
    /// </summary>
    protected void Run(Func<Task> test) =>
        Session.Dispatch(async () => { await test(); return 0; }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Starts the app as App.OnFrameworkInitializationCompleted does for a desktop.</summary>
    protected void Open(Action<MobileSettings>? saved = null)
    {
        Settings = MobileSettings.Load();
        saved?.Invoke(Settings);
        Theme.Apply(Settings);
        Main = new MainViewModel(Settings);
        Window = new MainWindow { DataContext = Main };
        Window.Show();
        Pump();
    }

    protected void Pump()
    {
        Dispatcher.UIThread.RunJobs();
        Window.UpdateLayout();
    }

    /// <summary>Waits for the screen of that kind (and in that state) to be the current one.</summary>
    protected async Task<T> Until<T>(Func<T, bool>? ready = null) where T : class
    {
        // The wait is at most 400 × 50 ms, about 20 s. After that, IsType fails with the screen
        // that is showing.
        for (var i = 0; i < 400 && !(Main.Current is T now && (ready is null || ready(now))); i++) await Task.Delay(50);
        Pump();
        return Assert.IsType<T>(Main.Current);
    }

    protected T Find<T>(string? name = null) where T : Control =>
        Window.GetVisualDescendants().OfType<T>().First(c => name is null || c.Name == name);

    /// <summary>A real click in the middle of the named button.</summary>
    protected void Click(string name) => Click(Find<Button>(name));

    protected void Click(Button button)
    {
        // The middle of the button is turned into window coordinates, because the mouse events are
        // sent to the window.
        var middle = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), Window)!.Value;
        Window.MouseDown(middle, MouseButton.Left);
        Window.MouseUp(middle, MouseButton.Left);
        Pump();
    }

    /// <summary>Scrolls the button into sight and clicks it.</summary>
    protected void Press(Button button)
    {
        button.BringIntoView();
        Pump();
        Click(button);
    }

    /// <summary>The button whose text is that (a user's tile, a card's button).</summary>
    protected Button ButtonSaying(string text) =>
        Window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text);

    public void Dispose()
    {
        // The window, the sync and the database are closed on the UI thread, before the folder
        // they use is deleted.
        Run(() =>
        {
            Window?.Close();
            BackgroundSync.Instance.Stop();
            KioskDatabase.Close();
            return Task.CompletedTask;
        });
        // The statics are reset so the next test starts with no permissions and no current shift.
        KioskPermissions.Clear();
        Shift.CURRENT_SHIFTID = 0;
        Shift.CURRENT_SHIFT = null;
        // A folder still in use is left behind rather than failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
