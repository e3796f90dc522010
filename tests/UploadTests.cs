/*
 * Tests the upload manager and SixUploader against the stub drive. The cases are files spanning
 * several blocks, instant creation when the drive already holds the content, and pause and resume
 * through the ".uploading" progress file. They also cover removal with renumbering, the ETag hash,
 * and an upload that fails on a mismatched hash. Each test starts from a fresh database with two
 * upload threads, so task ids begin at 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AcceleriderLite.HashTool;
using AcceleriderLite.Models;
using AcceleriderLite.Models.Config;
using AcceleriderLite.Network.UploadEngine;
using Xunit;

[Collection("server")]
public class UploadTests
{
    private readonly StubServer _server;
    private UploadTaskManager Manager => UploadTaskManager.Manager;

    public UploadTests(StubServer server)
    {
        _server = server;
        server.FreshDatabase();
        DefaultConfig.UploadThreads = 2;
    }

    private string NewFile(string name, int size)
    {
        var path = Path.Combine(_server.Folder, name);
        var data = new byte[size];
        // Seeding Random with the size makes the content repeatable for a given size.
        new Random(size).NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    private void WaitStatus(int id, UploadTaskStatusEnum status) => StubServer.WaitFor(() => Manager.TaskList[id].Status == status);

    private async Task AssertListed(string folder, string name, long size) =>
        Assert.Equal(size, (await _server.Account.GetFileListByPathAsync(folder)).Single(f => f.FileName == name).FileSize);

    [Fact]
    public async Task AFileOfSeveralBlocksIsUploaded()
    {
        // The test name ties this size to several blocks, and the listed size must match it
        // exactly.
        var path = NewFile("blocks.bin", 9 * 1024 * 1024 + 7);
        Manager.CreateTask(_server.Account.Identity, "/文档", path);
        WaitStatus(0, UploadTaskStatusEnum.Completed);
        await AssertListed("/文档", "blocks.bin", 9 * 1024 * 1024 + 7);
        Assert.False(File.Exists(path + ".uploading"));
    }

    [Fact]
    public async Task ContentTheDriveHoldsIsCreatedWithoutSendingABlock()
    {
        var path = Path.Combine(_server.Folder, "copy.txt");
        File.WriteAllText(path, "欢迎使用 6盘！\nWelcome to 6pan.\n");
        Manager.CreateTask(_server.Account.Identity, "/图片", path);
        WaitStatus(0, UploadTaskStatusEnum.Completed);
        // A null UploadUrl shows that no block upload was set up, because the drive already held
        // this content.
        Assert.Null(Manager.TaskList[0].Engine.Info.UploadUrl);
        await AssertListed("/图片", "copy.txt", new FileInfo(path).Length);
    }

    [Fact]
    public async Task APausedUploadResumesAfterARestart()
    {
        // broken.bin finishes first as task 0. Its progress file is then recreated with cut-off
        // JSON, so the reload drops that task.
        var broken = NewFile("broken.bin", 10);
        Manager.CreateTask(_server.Account.Identity, "/", broken);
        WaitStatus(0, UploadTaskStatusEnum.Completed);
        File.WriteAllText(broken + ".uploading", "{\"FilePath\":");
        var path = NewFile("resumed.bin", 10 * ETag.BlockSize);
        DefaultConfig.UploadThreads = 1;
        Manager.CreateTask(_server.Account.Identity, "/", path);
        // Waits up to 120 s until some block has a Ctx, and the saved progress file must then
        // contain that value.
        Assert.True(SpinWait.SpinUntil(() => Manager.TaskList[1].Engine.Info.Blocks.Any(b => b.Ctx != null), 120000));
        Manager.StopAndSaveAtId(1);
        Assert.Contains("\"Ctx\":\"", File.ReadAllText(path + ".uploading"));
        // After the reload the broken task is gone, so resumed.bin becomes id 0 and is started
        // again.
        Manager.ReloadTasks(_server.Account.Identity);
        Manager.StartTaskAtId(0);
        WaitStatus(0, UploadTaskStatusEnum.Completed);
        await AssertListed("/", "resumed.bin", 10 * ETag.BlockSize);
    }

    [Fact]
    public void RemovedUploadsLeaveNoProgressFileAndTheOthersAreRenumbered()
    {
        Manager.CreateTask(_server.Account.Identity, "/", NewFile("removed.bin", 10));
        Manager.CreateTask(_server.Account.Identity, "/", NewFile("kept.bin", 20));
        // Removing id 0 deletes its progress file, and kept.bin moves to id 0 and still finishes.
        Manager.RemoveAtId(new[] { 0 });
        Assert.False(File.Exists(Path.Combine(_server.Folder, "removed.bin.uploading")));
        Assert.Equal("kept.bin", Manager.TaskList.Single().Value.FileName);
        WaitStatus(0, UploadTaskStatusEnum.Completed);
    }

    [Fact]
    public void TheETagHashesOneBlockOrTheBlocksHashes()
    {
        var path = NewFile("empty.bin", 0);
        // The expected hashes cover an empty file and a file of one block plus one byte, the two
        // cases the test name describes.
        Assert.Equal("Fto5o-5ea0sNMlW_75VgGJCv2AcJ", ETag.ComputeEtag(path));
        File.WriteAllBytes(path, new byte[ETag.BlockSize + 1]);
        Assert.Equal("lhCFgki5yzon0rjN9uJusf6qtsF6", ETag.ComputeEtag(path));
    }

    [Fact]
    public async Task AWrongETagFailsTheUpload()
    {
        var path = NewFile("wrong.bin", 100);
        // The token is issued for the ETag of a different 99-byte file, so uploading the 100 bytes
        // of wrong.bin against it must end Failed.
        var token = await _server.Account.GetUploadTokenAsync("/", "wrong.bin", ETag.ComputeEtag(NewFile("other.bin", 99)));
        var uploader = new SixUploader { Info = new UploadTaskInfo { FilePath = path, Threads = 1, Token = token.UploadToken, UploadUrl = token.UploadUrl } };
        // Init is called on the info before StartUpload because the uploader is built here
        // directly instead of by the manager.
        uploader.Info.Init();
        uploader.StartUpload();
        // Waiting for either end state means a wrong Completed fails the assert at once instead of
        // running out the timeout.
        StubServer.WaitFor(() => uploader.Status == UploadTaskStatusEnum.Failed || uploader.Status == UploadTaskStatusEnum.Completed);
        Assert.Equal(UploadTaskStatusEnum.Failed, uploader.Status);
    }
}
