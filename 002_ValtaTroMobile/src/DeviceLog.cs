using System;
using System.IO;

namespace ValtaTro.Mobile;

/// <summary>
/// The device's own log: timestamped lines per channel in a file beside the
/// settings, rolled over to a single .old copy once it grows past its size.
/// </summary>
public static class DeviceLog
{
    private const long MaxBytes = 1024 * 1024;
    private static readonly object gate = new();

    public static string FilePath =>
        Path.Combine(Path.GetDirectoryName(MobileSettings.FilePath)!, "valtatro-device.log");

    public static void Write(string channel, string line)
    {
        try
        {
            lock (gate)
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    File.Move(path, path + ".old", overwrite: true);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{channel}] {line}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // a log that cannot be written must never stop the till
        }
    }
}
