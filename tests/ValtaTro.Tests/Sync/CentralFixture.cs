/*
 * Runs a ValtaTro.Central process for sync tests on a free loopback port, with its database in its
 * own temporary folder. Without settings, the constructor first connects this process to an SQLite
 * "central" database in that folder, creates it empty, adds a seed catalogue plus the caller's
 * prepare step, and disconnects. It then starts the process and polls the sync API until it
 * answers 401. With settings, only the process is started, with those settings on its command
 * line. Scalar reads the Central's database file directly while the process runs. Dispose kills
 * the process tree and deletes the folder.
 */
using System.Diagnostics;
using Xunit;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Data;

namespace ValtaTro.Tests.Sync;

/// <summary>
/// A Central process on a free loopback port over its own SQLite database, prepared with a catalogue:
/// location T01, an item, a cashier, a customer and the admin (password "secreto"); or, given settings, a new
/// Central started with those alone (one that stops at its start throws what it wrote).
/// </summary>
public sealed class Central : IDisposable
{
    readonly Process process;
    /// <summary>
    /// A new GUID folder per instance keeps parallel Centrals from sharing a database.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "valtatro-central", Guid.NewGuid().ToString("N"));
    public string Url { get; }

    public Central(Action prepare = null, string settings = null)
    {
        Directory.CreateDirectory(Folder);
        // Set in this process so the preparatory connection below creates its database inside
        // Folder. The same variable is passed to the child process.
        Environment.SetEnvironmentVariable(StoragePaths.DataFolderVariable, Folder);
        if (settings == null)
        {
            Assert.True(BusinessDomain.TryConnect("Warehouse.Data.SQLite.DataProvider", string.Empty, 0, string.Empty, 0, string.Empty, string.Empty, "central"));
            var provider = (Warehouse.Data.SQL.DataProvider)BusinessDomain.DataAccessProvider;
            provider.CreateDatabase("central", CreateDatabaseType.Empty);
            provider.Database = "central";
            new User { Code = "admin", Name = "admin", PasswordEncrypted = User.EncryptPassword("secreto"), UserLevel = UserAccessLevel.Administrator }.CommitChanges();
            new User { Code = "c1", Name = "Carmen" }.CommitChanges();
            new Location { Code = "T01", Name = "Tienda 1" }.CommitChanges();
            new Partner { Code = "P7", Name = "Bar Pepe" }.CommitChanges();
            new Item { Code = "A1", Name = "Agua", RetailPrice = 1.5, Cost = 0.5 }.CommitChanges();
            // The caller's prepare step runs while still connected to the central database, so
            // anything it commits is in the seed data.
            prepare?.Invoke();
            // Disconnecting before the start leaves the database file to the Central process.
            BusinessDomain.Disconnect();
        }

        // Binding port 0 makes the OS pick a free port. The listener is stopped at once so the
        // Central can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = "http://127.0.0.1:" + port;

        // The settings are appended verbatim, so callers quote any value containing spaces
        // themselves.
        var start = new ProcessStartInfo("dotnet", $"ValtaTro.Central.dll --urls {Url} {settings}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment[StoragePaths.DataFolderVariable] = Folder;
        process = Process.Start(start)!;
        var errors = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Standard output is read and discarded; standard error is queued so a failed start can
        // report it.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, e) => errors.Enqueue(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls up to 100 times, 100 ms apart, roughly 10 seconds. A 401 from CheckConnection on
        // an unauthenticated request means the server is up.
        for (var i = 0; i < 100; i++)
        {
            if (process.HasExited)
            {
                process.WaitForExit();   // what it wrote, to the end
                throw new InvalidOperationException("The Central stopped: " + string.Join("\n", errors));
            }
            try
            {
                if ((int)http.GetAsync(Url + "/SyncApi/CheckConnection").Result.StatusCode == 401)
                    return;
            }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new TimeoutException("The Central did not start.");
    }

    /// <summary>A value read from the Central's database, beside the running Central.</summary>
    public T Scalar<T>(string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, "central.db3"));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // ConvertValue turns the raw SQLite scalar into the requested type.
        return (T)DataProvider.ConvertValue(command.ExecuteScalar(), typeof(T));
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. It throws InvalidOperationException when the
        // process already exited, which is ignored.
        try { process.Kill(true); } catch (InvalidOperationException) { }
        process.Dispose();
        // Clearing the pools releases SQLite file handles held by Scalar so the folder can be
        // deleted. An IOException on delete is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
