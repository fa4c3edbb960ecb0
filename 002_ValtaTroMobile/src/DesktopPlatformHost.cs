/*
 * Implements the platform host for a Linux desktop on top of Avalonia and a few desktop tools.
 * Opening a URL or file starts xdg-open without waiting for it. The printer and Bluetooth lists
 * come from parsing the output of lpstat and bluetoothctl, run through RunAsync. The clipboard,
 * the file picker and the screen list all go through the classic-desktop main window. The customer
 * window is built on the first ShowCustomerFrame, kept in a field, dropped when it closes and
 * closed along with the main window.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ValtaTro.Kiosk.Devices;

namespace ValtaTro.Mobile;

/// <summary>
/// The Linux desktop: links, the web sale and PDFs open through xdg-open, the
/// machine-id is the fingerprint, the assembly version is the app's, files go
/// to the XDG Downloads folder and the customer window goes on the screen the
/// settings name.
/// </summary>
public sealed class DesktopPlatformHost : IPlatformHost
{
    /// <summary>
    /// The single customer window. It is null until the first frame is shown, and again after the
    /// window closes, so the next ShowCustomerFrame builds a fresh one.
    /// </summary>
    private Window? customerWindow;

    /// <summary>
    /// The pin flag has no effect on the desktop: this and the next two methods all hand the URL to
    /// xdg-open.
    /// </summary>
    public void OpenPuesto(string url, bool pin) => Open(url);

    public void OpenWeb(string url, bool pin) => Open(url);

    public void OpenLink(string url) => Open(url);

    public void OpenPdf(byte[] pdf, string name)
    {
        // Path.GetFileName strips any directory part of the name, so the file always lands in the
        // temp folder. A blank name falls back to a fixed default, and an existing file of that
        // name is overwritten.
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(string.IsNullOrWhiteSpace(name) ? "valtatro.pdf" : name));
        File.WriteAllBytes(path, pdf);
        // xdg-open is not awaited, so the temp file is left behind after the viewer opens it.
        Open(path);
    }

    /// <summary>No share sheet on the desktop: the text goes to the clipboard.</summary>
    public void ShareText(string text, string name) => _ = MainWindow()?.Clipboard?.SetTextAsync(text);

    /// <summary>
    /// Writes into the folder DownloadsFolder resolves and overwrites a file of the same name. Any
    /// failure, including creating the folder, is logged and reported as false rather than thrown.
    /// </summary>
    public async Task<bool> SaveFile(byte[] bytes, string name)
    {
        try
        {
            var folder = DownloadsFolder();
            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(Path.Combine(folder, Path.GetFileName(name)), bytes);
            return true;
        }
        catch (Exception ex)
        {
            DeviceLog.Write("host", "save " + name + ": " + ex.GetBaseException().Message);
            return false;
        }
    }

    public async Task<byte[]?> PickFile(string extension)
    {
        var storage = MainWindow()?.StorageProvider;
        if (storage is null) return null;
        // The extension may come with or without its dot: both ".pdf" and "pdf" give a filter
        // titled "PDF" with the pattern "*.pdf".
        var ext = extension.TrimStart('.');
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(ext.ToUpperInvariant()) { Patterns = new[] { "*." + ext } } }
        });
        // A cancelled picker returns no files, which becomes null just like a missing storage
        // provider.
        if (files.Count == 0) return null;
        // The whole file is copied into memory before it is returned.
        await using var stream = await files[0].OpenReadAsync();
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        return copy.ToArray();
    }

    /// <summary>The CUPS queues, then the /dev/usb/lp printers.</summary>
    public async Task<IReadOnlyList<UsbPrinter>> ListUsbPrintersAsync()
    {
        var printers = new List<UsbPrinter>();
        // Each lpstat -a line starts with the queue name, so its first word is used for both
        // fields of the printer. The CUPS queues come before the raw devices.
        foreach (var line in await RunAsync("lpstat", "-a"))
        {
            var queue = line.Split(' ', 2)[0];
            if (queue.Length > 0) printers.Add(new UsbPrinter(queue, queue));
        }
        // For the raw lp devices, the file name is the label and the full device path is the
        // second field.
        printers.AddRange(KioskDevices.UsbLpDevices().Select(d => new UsbPrinter(Path.GetFileName(d), d)));
        return printers;
    }

    /// <summary>The paired devices BlueZ knows ("Device AA:BB:… Name").</summary>
    public async Task<IReadOnlyList<BluetoothPeer>> ListBluetoothPeersAsync()
    {
        var peers = new List<BluetoothPeer>();
        foreach (var line in await RunAsync("bluetoothctl", "devices"))
        {
            // The line is split into at most three parts so a name with spaces stays whole.
            // "Device AA:BB:CC:DD:EE:FF My Phone" gives the address in parts[1] and "My Phone" in
            // parts[2]. Lines without a name are skipped.
            var parts = line.Split(' ', 3);
            if (parts.Length == 3 && parts[0] == "Device") peers.Add(new BluetoothPeer(parts[2], parts[1]));
        }
        return peers;
    }

    public IReadOnlyList<CustomerScreen> ListCustomerScreens()
    {
        var screens = MainWindow()?.Screens.All;
        if (screens is null) return Array.Empty<CustomerScreen>();
        // The id is the screen's index as text, and ShowCustomerFrame parses it back, so ids
        // follow the order Screens.All reports. A screen with no display name is numbered from 1.
        return screens.Select((s, i) => new CustomerScreen(i.ToString(), s.DisplayName ?? Tr.T("Screen {0}", i + 1),
                                                           s.Bounds.Width, s.Bounds.Height)).ToList();
    }

    /// <summary>A borderless window, full screen on the chosen screen, with the frame's lines and total.</summary>
    public void ShowCustomerFrame(string screenId, CustomerFrame frame)
    {
        var main = MainWindow();
        var screens = main?.Screens.All;
        // Does nothing when there is no main window, the id is not a number, or the index is out
        // of range.
        if (screens is null || !int.TryParse(screenId, out var index) || index < 0 || index >= screens.Count) return;
        if (customerWindow is null)
        {
            customerWindow = new Window { Title = Tr.T("ValtaTro · customer"), WindowDecorations = WindowDecorations.None, ShowInTaskbar = false };
            // Clearing the field on close makes the next call create a new window instead of
            // reusing the closed one.
            customerWindow.Closed += (_, _) => customerWindow = null;
            // main is non-null here because screens was read from it. The handler closes whatever
            // customer window is current when the main window closes.
            main!.Closing += (_, _) => customerWindow?.Close();
        }
        // The window moves to the chosen screen's origin before it is shown and set to full
        // screen.
        customerWindow.Position = screens[index].Bounds.Position;
        // The content is rebuilt from the frame on every call.
        customerWindow.Content = Paint(frame);
        if (!customerWindow.IsVisible) customerWindow.Show();
        customerWindow.WindowState = WindowState.FullScreen;
    }

    /// <summary>
    /// The message goes on top and each line becomes a row. The row's total is added first and
    /// docked right, so the last child, the quantity, name and price text, fills what is left. The
    /// grand total appears only when it is not empty.
    /// </summary>
    private static Control Paint(CustomerFrame frame)
    {
        var panel = new StackPanel { Margin = new Thickness(32), Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = frame.Message, FontSize = 28, TextWrapping = TextWrapping.Wrap });
        foreach (var line in frame.Lines)
        {
            var row = new DockPanel();
            var total = new TextBlock { Text = line.Total, FontSize = 24 };
            DockPanel.SetDock(total, Dock.Right);
            row.Children.Add(total);
            row.Children.Add(new TextBlock { Text = $"{line.Quantity} × {line.Name}  {line.Price}", FontSize = 24 });
            panel.Children.Add(row);
        }
        if (frame.Total.Length > 0)
            panel.Children.Add(new TextBlock { Text = frame.Total, FontSize = 48, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Right });
        return panel;
    }

    public (string Version, long Code) AppVersion
    {
        get
        {
            // Uses the entry assembly's version, falling back to this type's assembly.
            var version = Assembly.GetEntryAssembly()?.GetName().Version ?? typeof(DesktopPlatformHost).Assembly.GetName().Version!;
            // An unset build number reads as -1 and is clamped to 0.
            var build = Math.Max(0, version.Build);
            // Version 2.5.13 gives "2.5.13" and the code 2*1,000,000 + 5*1,000 + 13 = 2,005,013.
            return ($"{version.Major}.{version.Minor}.{build}", version.Major * 1_000_000L + version.Minor * 1_000L + build);
        }
    }

    /// <summary>The machine-id systemd (or D-Bus) keeps for the life of the installation.</summary>
    public string DeviceFingerprint
    {
        get
        {
            // The systemd path is tried first. A file that is missing, unreadable or blank moves
            // on to the next, and an empty string means neither gave an id.
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    var id = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
                    if (id.Length > 0) return id;
                }
                catch (Exception) { }
            }
            return string.Empty;
        }
    }

    /// <summary>XDG_DOWNLOAD_DIR of ~/.config/user-dirs.dirs, else ~/Downloads.</summary>
    public static string DownloadsFolder()
    {
        // The config directory is XDG_CONFIG_HOME, or ~/.config when it is unset. The first
        // XDG_DOWNLOAD_DIR line with a value wins.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var dirs = Path.Combine(string.IsNullOrEmpty(config) ? Path.Combine(home, ".config") : config, "user-dirs.dirs");
        if (File.Exists(dirs))
        {
            foreach (var line in File.ReadAllLines(dirs))
            {
                if (!line.StartsWith("XDG_DOWNLOAD_DIR=")) continue;
                // Only $HOME is expanded, and the quotes are stripped:
                // XDG_DOWNLOAD_DIR="$HOME/Descargas" becomes /home/u/Descargas when the home is
                // /home/u.
                var value = line["XDG_DOWNLOAD_DIR=".Length..].Trim().Trim('"').Replace("$HOME", home);
                if (value.Length > 0) return value;
            }
        }
        return Path.Combine(home, "Downloads");
    }

    /// <summary>
    /// Null outside a classic desktop lifetime or before its main window is set. Callers then treat
    /// the clipboard, storage and screens as absent.
    /// </summary>
    private static Window? MainWindow() =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    private static void Open(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return;
        try
        {
            // ArgumentList passes the target as one argument, so spaces in a path or characters in
            // a URL are not split apart.
            var start = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            start.ArgumentList.Add(target);
            Process.Start(start);
        }
        catch (Exception ex)
        {
            DeviceLog.Write("host", "xdg-open " + target + ": " + ex.GetBaseException().Message);
        }
    }

    private static async Task<IReadOnlyList<string>> RunAsync(string program, string arguments)
    {
        try
        {
            // The arguments are passed as one command-line string.
            var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false };
            using var process = Process.Start(start)!;
            // Standard output is read to the end before waiting for exit, so a full pipe cannot
            // stall the child process.
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            // The exit code is not checked. Lines are trimmed and empty ones dropped, so trailing
            // newlines add nothing.
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        catch (Exception)
        {
            return Array.Empty<string>(); // the tool is not installed: nothing of that kind here
        }
    }
}
