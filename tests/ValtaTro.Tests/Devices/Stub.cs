using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Devices;
using Warehouse.Business.Entities;

namespace ValtaTro.Tests.Devices;

/// <summary>A stand-in of stubs/ started for a test: where it serves, and the file it records to.</summary>
sealed class Stub : IDisposable
{
    /// <summary>
    /// Resolved from this source file's compile-time path, so the folder is the "stubs" folder
    /// three levels above the Devices folder. The tests therefore need the source tree at that
    /// path.
    /// </summary>
    public static readonly string Folder = Path.GetFullPath(Path.Combine(Here(), "..", "..", "..", "stubs"));
    readonly Process process;

    static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path);

    /// <param name="arguments">the stand-in's arguments; {file} is the file it records to.</param>
    public Stub(string script, string arguments)
    {
        // The -u flag keeps Python's output unbuffered, so the READY line reaches the wait below.
        // File is set by its initializer before this body runs, so {file} is replaced by the real
        // record path.
        var info = new ProcessStartInfo("python3", $"-u \"{Path.Combine(Folder, script)}\" {arguments.Replace("{file}", File)}") { RedirectStandardOutput = true };
        process = Process.Start(info);
        var ready = process.StandardOutput.ReadLineAsync();
        // The script gets up to 10 s to print a first line beginning "READY ". Otherwise the
        // constructor fails.
        Assert.True(ready.Wait(10000) && ready.Result?.StartsWith("READY ") == true, script + " did not start");
        // Drops the six characters of "READY ", so "READY 5555" gives the Address "5555".
        Address = ready.Result.Substring(6);
    }

    /// <summary>The pseudo-terminal to use as serial port, or the TCP port.</summary>
    public string Address { get; }
    public int Port => int.Parse(Address);
    public string File { get; } = Path.Combine(Path.GetTempPath(), "valtatro-stub-" + Guid.NewGuid().ToString("N"));

    /// <summary>What was recorded (bytes as Latin-1 characters, or the UTF-8 log of a stand-in that logs commands).</summary>
    public string Text(bool utf8 = false) => System.IO.File.Exists(File) ? System.IO.File.ReadAllText(File, utf8 ? Encoding.UTF8 : Encoding.Latin1) : string.Empty;

    /// <summary>Waits until the record holds the text.</summary>
    public string Until(string expected, bool utf8 = false)
    {
        var watch = Stopwatch.StartNew();
        // Polls every 20 ms for up to 5 s. It returns the record whether or not the text arrived,
        // so callers still assert on it.
        while (!Text(utf8).Contains(expected) && watch.ElapsedMilliseconds < 5000)
            Thread.Sleep(20);
        return Text(utf8);
    }

    /// <summary>The commands a fiscal stand-in logged, as "cmd\tdata".</summary>
    public List<string> Commands => Text(true).Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();

    public void Stop()
    {
        // Kill(true) also ends the script's child processes.
        if (!process.HasExited)
            process.Kill(true);
        // Waits for the exit before Dispose deletes the record file.
        process.WaitForExit();
    }

    public void Dispose()
    {
        Stop();
        process.Dispose();
        System.IO.File.Delete(File);
    }

    public static Device Device<TDriver>(Action<Device> setup = null)
    {
        // These defaults apply first, so setup can override any of them.
        var device = new Device { Name = typeof(TDriver).Name, DriverTypeName = typeof(TDriver).AssemblyQualifiedName, Enabled = true, Encoding = 1252, CharactersInLine = 32, BlankLinesBeforeCut = 2, DrawerCommand = "27,112,0,25,250" };
        setup?.Invoke(device);
        return device;
    }

    public static T Connect<T>(Device device) => (T)BusinessDomain.DeviceManager.ConnectDevice(device);
}
