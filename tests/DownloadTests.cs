/*
 * Drives the download manager and HttpDownloader end to end. Tasks are created for remote drive
 * paths or plain URLs, run with several threads into DefaultConfig.DownloadPath, and are compared
 * byte for byte with the stub server's files. Each test starts from a fresh database with the
 * manager reloaded, so task ids begin at 0. Progress is kept in a ".downloading" JSON file beside
 * the target, and the restart test reads these files back. Two tests use a local HttpListener to
 * control delays and broken responses.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AcceleriderLite;
using AcceleriderLite.Models;
using AcceleriderLite.Models.Config;
using AcceleriderLite.Network.DownloadEngine;
using Newtonsoft.Json;
using Xunit;

[Collection("server")]
public class DownloadTests
{
    private const string BigFile = "/视频/大文件.bin";
    private readonly StubServer _server;
    /// <summary>
    /// This is the shared singleton, reloaded from an empty database by the constructor's
    /// FreshDatabase call.
    /// </summary>
    private DownloadTaskManager Manager => DownloadTaskManager.Manager;

    public DownloadTests(StubServer server)
    {
        _server = server;
        server.FreshDatabase();
        // Reset on every construction because one test changes it and the config is static across
        // the collection.
        DefaultConfig.DownloadSpeedLimit = 0;
    }

    private async Task<byte[]> RemoteBytes(string path)
    {
        using (var client = new HttpClient())
            return await client.GetByteArrayAsync(await _server.Account.GetDownloadAddressByPathAsync(path));
    }

    private string Local(string name) => Path.Combine(DefaultConfig.DownloadPath, name);

    /// <summary>
    /// Without a URL, the task belongs to the signed-in account and its address comes from the
    /// drive. With a URL, the task is created for account 0.
    /// </summary>
    private void Create(string remote, string local, string url = null) =>
        Manager.CreateTask(url == null ? _server.Account.Identity : 0, remote, new DownloadTaskInfo { DownloadPath = local, DownloadUrl = url, Threads = 4 });

    private void WaitCompleted(int id) => StubServer.WaitFor(() => Manager.TaskList[id].Engine.Status == DownloadStatusEnum.Completed);

    /// <summary>
    /// A local HTTP server that hands each request to handle on its own thread.
    /// </summary>
    private static HttpListener Listen(Action<HttpListenerContext> handle)
    {
        var listener = new HttpListener();
        // The listener has exactly one prefix, so callers read it back with Prefixes.Single().
        listener.Prefixes.Add($"http://127.0.0.1:{new Random().Next(20000, 30000)}/");
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                // Each request runs on its own task, so a slow handler, such as the 2.5 s one
                // below, does not stop the next request from being accepted.
                Task.Run(() => handle(context));
            }
        });
        return listener;
    }

    [Fact]
    public async Task AFolderDownloadsThroughItsLocalTree()
    {
        var folder = (await _server.Account.GetFileListByPathAsync("/")).Single(f => f.FileName == "视频");
        // CreateLocalTreeAsync pairs each local target path with its remote file, and one task is
        // created per pair. Only task 0 is awaited before the big file's bytes are compared.
        foreach (var pair in await folder.CreateLocalTreeAsync(DefaultConfig.DownloadPath))
            Manager.CreateTask(_server.Account.Identity, pair.Value.FilePath, new DownloadTaskInfo { DownloadPath = pair.Key, Threads = 4 });
        WaitCompleted(0);
        Assert.Equal(await RemoteBytes(BigFile), File.ReadAllBytes(Local("视频/大文件.bin")));
        // A completed download leaves no progress file beside its target.
        Assert.False(File.Exists(Local("视频/大文件.bin.downloading")));
    }

    [Fact]
    public void APausedTaskKeepsItsRangesAndResumes()
    {
        // At 1024 bytes per second the task is still running when it is stopped after its first
        // bytes.
        DefaultConfig.DownloadSpeedLimit = 1024;
        Create(BigFile, Local("paused.bin"));
        StubServer.WaitFor(() => Manager.TaskList[0].Engine.Info.DownloadedSize > 0);
        Manager.StopAndSaveAtId(0);
        var saved = JsonConvert.DeserializeObject<DownloadTaskInfo>(File.ReadAllText(Local("paused.bin.downloading")));
        Assert.Equal(DownloadStatusEnum.Paused, Manager.TaskList[0].Engine.Status);
        // The saved progress holds more than one range and a positive downloaded size, which is
        // what resuming reads back.
        Assert.True(saved.Ranges.Count > 1 && saved.DownloadedSize > 0);
        // The limit is cleared before restarting, so the resumed task can finish within WaitFor's
        // minute.
        DefaultConfig.DownloadSpeedLimit = 0;
        Manager.StartTaskAtId(0);
        WaitCompleted(0);
    }

    [Fact]
    public async Task ARestartRestoresUnfinishedTasksAndDropsLostOnes()
    {
        // Automatic management stays off while the progress files below are deleted and corrupted,
        // and is turned back on after the reload.
        Manager.AutoManager = false;
        Create(BigFile, Local("unfinished.bin"));
        Create("/readme.txt", Local("gone.txt"));
        Create(null, Local("link.bin"), _server.Url + "/media/1001.mp4");
        File.WriteAllText(Local("done.txt"), "done");
        Create("/readme.txt", Local("done.txt"));
        File.Delete(Local("done.txt.downloading"));
        File.Delete(Local("gone.txt.downloading"));
        Create("/readme.txt", Local("broken.txt"));
        File.WriteAllText(Local("broken.txt.downloading"), "{\"DownloadPath\":");
        Manager.ReloadTasks(_server.Account.Identity);
        Manager.AutoManager = true;
        // After the reload, unfinished.bin and link.bin are kept. gone.txt is dropped because its
        // progress file was deleted and its target never existed. done.txt is kept because its
        // target exists without a progress file. broken.txt is dropped because its progress JSON
        // is cut off. The kept tasks are renumbered 0, 1, 2 in this order.
        Assert.Equal(new[] { "unfinished.bin", "link.bin", "done.txt" }, Manager.TaskList.Values.Select(v => Path.GetFileName(v.FilePath)));
        // Id 2 is done.txt, which is restored as already completed.
        Assert.Equal(DownloadStatusEnum.Completed, Manager.TaskList[2].Engine.Status);
        WaitCompleted(0);
        WaitCompleted(1);
        Assert.Equal(await RemoteBytes(BigFile), File.ReadAllBytes(Local("unfinished.bin")));
    }

    [Fact]
    public async Task ALinkTaskOfAccountZeroStartsFromItsUrl()
    {
        Create(null, Local("episode.mp4"), _server.Url + "/media/1001.mp4");
        WaitCompleted(0);
        using (var client = new HttpClient())
            Assert.Equal(await client.GetByteArrayAsync(_server.Url + "/media/1001.mp4"), File.ReadAllBytes(Local("episode.mp4")));
    }

    [Fact]
    public async Task AnOwnTaskIsPickedOnceWhileItsAddressIsFetched()
    {
        // The fake API returns a JSON body whose downloadAddress points at the stub's real file,
        // so the download itself still succeeds.
        var address = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { downloadAddress = await _server.Account.GetDownloadAddressByPathAsync("/readme.txt") }));
        var requests = 0;
        var api = Listen(context =>
        {
            Interlocked.Increment(ref requests);
            // The 2.5 s delay keeps the address request open while the manager keeps scheduling. A
            // final count of 1 shows the task was picked only once.
            Thread.Sleep(2500);
            context.Response.OutputStream.Write(address, 0, address.Length);
            context.Response.Close();
        });
        DefaultConfig.ApiServer = api.Prefixes.Single();
        Create("/readme.txt", Local("slow.txt"));
        WaitCompleted(0);
        api.Stop();
        // With the fake API stopped, the second task cannot get its address. It must end Failed
        // within 10 seconds without raising the request count.
        Create("/readme.txt", Local("unreachable.txt"));
        StubServer.WaitFor(() => Manager.TaskList[1].Engine.Status == DownloadStatusEnum.Failed, 10);
        // Restored so later tests in the collection reach the stub server again.
        DefaultConfig.ApiServer = _server.Url;
        Assert.Equal(1, requests);
    }

    [Fact]
    public void RemovedTasksLeaveNoFilesAndTheOthersAreRenumbered()
    {
        Manager.AutoManager = false;
        Create("/readme.txt", Local("removed.txt"));
        File.WriteAllText(Local("removed.txt"), "partial");
        Create("/文档/笔记.txt", Local("kept.txt"));
        // Removing id 0 with true deletes its partial target and its progress file and drops its
        // database record. The remaining task moves to id 0.
        Manager.RemoveAtId(new[] { 0 }, true);
        Manager.AutoManager = true;
        Assert.False(File.Exists(Local("removed.txt")) || File.Exists(Local("removed.txt.downloading")));
        Assert.Empty(Program.Database.GetCollection<DownloadTaskItem>("downloads").Find(v => v.FilePath == Local("removed.txt")));
        Assert.Equal(Local("kept.txt"), Manager.TaskList[0].FilePath);
        WaitCompleted(0);
    }

    [Fact]
    public void ARangeThatBreaksOffIsRetriedAndOneThatAlwaysBreaksFails()
    {
        var data = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
        var requests = 0;
        var listener = Listen(context =>
        {
            // Reads the start offset from a "bytes=N-" header, and the handler always answers up
            // to the end of the data.
            var from = int.Parse(context.Request.Headers["Range"].Split('=', '-')[1]);
            context.Response.StatusCode = 206;
            context.Response.AddHeader("Content-Range", $"bytes {from}-{data.Length - 1}/{data.Length}");
            context.Response.ContentLength64 = data.Length - from;
            // The listener's first request, and every request to /always, sends 1000 bytes and
            // then aborts. So /once succeeds on a retry, while /always keeps breaking until the
            // engine gives up.
            var broken = ++requests == 1 || context.Request.Url.AbsolutePath == "/always";
            // The bytes are written from index N for a request starting at offset N, so the
            // finished file equals data wherever the retry resumes.
            context.Response.OutputStream.Write(data, from, broken ? 1000 : data.Length - from);
            if (broken) context.Response.Abort(); else context.Response.Close();
        });
        var prefix = listener.Prefixes.Single();
        // ContentLength and DownloadUrl are given directly, so HttpDownloader runs without the
        // manager or an account.
        var info = new DownloadTaskInfo { DownloadUrl = prefix + "once", DownloadPath = Path.Combine(_server.Folder, "once.bin"), ContentLength = data.Length, Threads = 1 };
        var engine = HttpDownloader.GetTaskByInfo(info);
        engine.StartDownload();
        // The wait ends on any status other than Downloading, so a failure stops the wait instead
        // of running out the timeout.
        StubServer.WaitFor(() => engine.Status != DownloadStatusEnum.Downloading);
        Assert.Equal(data, File.ReadAllBytes(info.DownloadPath));
        engine = HttpDownloader.GetTaskByInfo(new DownloadTaskInfo { DownloadUrl = prefix + "always", DownloadPath = info.DownloadPath + "2", ContentLength = data.Length, Threads = 1 });
        engine.StartDownload();
        StubServer.WaitFor(() => engine.Status != DownloadStatusEnum.Downloading);
        Assert.Equal(DownloadStatusEnum.Failed, engine.Status);
        listener.Stop();
    }

    [Fact]
    public void TheSpeedLimitHoldsTheRateDown()
    {
        var info = new DownloadTaskInfo { DownloadUrl = _server.Url + "/media/1002.mp4", DownloadPath = Path.Combine(_server.Folder, "limited.mp4"), Threads = 2 };
        // The limit is 100 KiB/s, and the elapsed time may fall short of ContentLength / 102400
        // seconds by at most 1.1 s. For example, a 1048576-byte file must take at least 10.24 −
        // 1.1 = 9.14 s.
        info.Limiter.Limit = 100 * 1024;
        var engine = HttpDownloader.GetTaskByInfo(info);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        engine.StartDownload();
        StubServer.WaitFor(() => engine.Status == DownloadStatusEnum.Completed);
        Assert.True(watch.Elapsed.TotalSeconds >= (info.ContentLength / 102400.0) - 1.1);
    }
}
