/*
 * The fixture is created once per collection and shared by every test class in it. Its
 * configuration paths all point inside a temp folder. FreshDatabase gives each test class an empty
 * LiteDB with both managers reloaded, WaitFor polls conditions, and Dispose kills the process and
 * removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using AcceleriderLite;
using AcceleriderLite.Forms;
using AcceleriderLite.Models;
using AcceleriderLite.Models.Config;
using AcceleriderLite.Models.SixPan;
using LiteDB;
using Xunit;

/// <summary>
/// Starts stubs/server.py on a free port and points the program at it, signed in as demo.
/// </summary>
public class StubServer : IDisposable
{
    private readonly Process _process;

    public string Url { get; }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "accelerider-tests-" + Guid.NewGuid().ToString("N"));

    public SixAccount Account { get; }

    public StubServer()
    {
        // Stops WinForms from installing its synchronization context when forms are created, so
        // continuations after await don't wait on a message loop the tests never pump.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        // Port 0 lets the system pick a free port. The listener is stopped at once so the script
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Climbs four directory levels from the test binaries to reach stubs/server.py.
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "server.py");
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port {port}") { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the script prints its first line, which is taken as the sign that it is
        // listening.
        _process.StandardOutput.ReadLine();
        Url = "http://127.0.0.1:" + port;
        Directory.CreateDirectory(Folder);
        DefaultConfig.ApiServer = Url;
        DefaultConfig.FilePath = Path.Combine(Folder, "config.json");
        DefaultConfig.DownloadPath = Directory.CreateDirectory(Path.Combine(Folder, "Downloads")).FullName;
        Account = SixAccount.LoginWithUsernameOrPhoneAsync("demo", "demo123").Result;
        Account.RefreshUserInfoAsync().Wait();
        MainForm.CurrentAccount = Account;
        FreshDatabase();
    }

    /// <summary>
    /// A new empty database, with both managers reloaded from it.
    /// </summary>
    public void FreshDatabase()
    {
        // Every call opens a new uniquely named file, so no task from an earlier test survives the
        // reload.
        Program.Database = new LiteDatabase(Path.Combine(Folder, Guid.NewGuid() + ".db"));
        DownloadTaskManager.Manager.ReloadTasks(Account.Identity);
        UploadTaskManager.Manager.ReloadTasks(Account.Identity);
    }

    public static void WaitFor(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            // The condition is checked every 100 ms. Once the deadline passes, the assert fails
            // with "timed out", which is after 60 s by default.
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        _process.Kill();
        Directory.Delete(Folder, true);
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<StubServer>
{
}
