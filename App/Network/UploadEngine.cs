/*
 * Uploads a file in 4 MiB blocks, the same blocks ETag hashes. Each block is posted to
 * UploadUrl/mkblk/size with an UpToken header, and the returned ctx is kept on the block. Once
 * every block has a ctx, mkfile receives the total length and all the ctx values in block order.
 * Blocks that already have a ctx are skipped, so the JSON saved on stop lets a later start resume.
 * ETag computes the hash string for the same block size.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using AcceleriderLite.HashTool;
using AcceleriderLite.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AcceleriderLite.Network.UploadEngine
{
    public enum UploadTaskStatusEnum
    {
        Waiting,
        Hashing,
        Uploading,
        Paused,
        Completed,
        Failed
    }

    public delegate void UploadStatusChangedHandler(UploadTaskStatusEnum oldStatus, UploadTaskStatusEnum newStatus, SixUploader sender);

    public class UploadBlock
    {
        public long Offset { get; set; }

        public int Size { get; set; }

        /// <summary>
        /// Stays null until the server accepts the block. Progress and resuming both rely on it.
        /// </summary>
        public string Ctx { get; set; }
    }

    public class UploadTaskInfo
    {
        public string FilePath { get; set; }

        public int Threads { get; set; }

        public string Token { get; set; }

        public string UploadUrl { get; set; }

        public List<UploadBlock> Blocks { get; set; } = new List<UploadBlock>();

        /// <summary>
        /// Splits the file into its E-tag blocks; an empty file still has one empty block.
        /// </summary>
        public void Init()
        {
            // The block count is the ceiling of length over 4 MiB, with a minimum of one. Example:
            // 10 MiB gives blocks of 4, 4 and 2 MiB.
            var length = new FileInfo(FilePath).Length;
            Blocks = Enumerable.Range(0, (int)Math.Max(1, (length + ETag.BlockSize - 1) / ETag.BlockSize))
                .Select(i => new UploadBlock { Offset = (long)i * ETag.BlockSize, Size = (int)Math.Min(ETag.BlockSize, length - (long)i * ETag.BlockSize) })
                .ToList();
        }

        public void Save(string path) => File.WriteAllText(path, JsonConvert.SerializeObject(this));
    }

    public class SixUploader
    {
        private UploadTaskStatusEnum _status;
        private CancellationTokenSource _cts;

        public UploadTaskInfo Info { get; set; }

        public event UploadStatusChangedHandler UploadStatusChangedEvent;

        public UploadTaskStatusEnum Status
        {
            get => _status;
            set
            {
                if (_status == value) return;
                var old = _status;
                _status = value;
                UploadStatusChangedEvent?.Invoke(old, value, this);
            }
        }

        /// <summary>
        /// This is async void, so callers follow the outcome through Status and its event.
        /// </summary>
        public async void StartUpload()
        {
            if (Status == UploadTaskStatusEnum.Uploading) return;
            var cts = _cts = new CancellationTokenSource();
            Status = UploadTaskStatusEnum.Uploading;
            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "UpToken " + Info.Token);
                    // All workers share one queue of unsent blocks and dequeue until it is empty.
                    // There are Threads workers, and at least one.
                    var queue = new ConcurrentQueue<UploadBlock>(Info.Blocks.Where(b => b.Ctx == null));
                    await Task.WhenAll(Enumerable.Range(0, Math.Max(1, Info.Threads)).Select(async _ =>
                    {
                        while (queue.TryDequeue(out var block))
                        {
                            byte[] data;
                            // Each block opens its own read stream, so workers never share a file
                            // position.
                            using (var reader = new BinaryReader(File.OpenRead(Info.FilePath)))
                            {
                                reader.BaseStream.Position = block.Offset;
                                data = reader.ReadBytes(block.Size);
                            }
                            var answer = await PostAsync(client, $"{Info.UploadUrl}/mkblk/{block.Size}", new ByteArrayContent(data), cts.Token);
                            block.Ctx = JToken.Parse(answer)["ctx"].ToString();
                        }
                    }));
                    var length = Info.Blocks.Sum(b => (long)b.Size);
                    // The ctx values follow the order of Blocks, not the order in which uploads
                    // finished, and the length is the sum of the block sizes.
                    await PostAsync(client, $"{Info.UploadUrl}/mkfile/{length}", new StringContent(string.Join(",", Info.Blocks.Select(b => b.Ctx))), cts.Token);
                }
                Status = UploadTaskStatusEnum.Completed;
            }
            catch (Exception ex)
            {
                // A stop keeps the Paused status set by StopAndSave.
                if (cts.IsCancellationRequested) return;
                LogHelper.Error("Upload " + Info.FilePath + " failed.", ex);
                Status = UploadTaskStatusEnum.Failed;
            }
        }

        private static async Task<string> PostAsync(HttpClient client, string url, HttpContent content, CancellationToken token)
        {
            using (var response = await client.PostAsync(url, content, token))
                return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        }

        public void StopAndSave()
        {
            _cts?.Cancel();
            // Always writes the blocks and their ctx values to "<path>.uploading".
            Info.Save(Info.FilePath + ".uploading");
            Status = UploadTaskStatusEnum.Paused;
        }
    }
}

namespace AcceleriderLite.HashTool
{
    public static class ETag
    {
        /// <summary>
        /// 4 MiB, which is 4194304 bytes.
        /// </summary>
        public const int BlockSize = 4 * 1024 * 1024;

        /// <summary>
        /// One block or less: 0x16 and the SHA-1 of the bytes; more: 0x96 and the SHA-1 of the
        /// blocks' SHA-1 digests; in URL-safe Base64.
        /// </summary>
        public static string ComputeEtag(string path)
        {
            using (var sha1 = SHA1.Create())
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                var hashes = new List<byte[]>();
                byte[] block;
                // The hashes.Count == 0 test lets an empty file still hash one empty block. A
                // short block ends the loop, while a file that is an exact multiple of the block
                // size ends on the next empty read.
                while ((block = reader.ReadBytes(BlockSize)).Length > 0 || hashes.Count == 0)
                {
                    hashes.Add(sha1.ComputeHash(block));
                    if (block.Length < BlockSize) break;
                }
                var etag = hashes.Count == 1
                    ? new byte[] { 0x16 }.Concat(hashes[0])
                    : new byte[] { 0x96 }.Concat(sha1.ComputeHash(hashes.SelectMany(h => h).ToArray()));
                // One marker byte plus a 20-byte SHA-1 makes 21 bytes, which is 28 Base64
                // characters with no padding, and then '+' and '/' become '-' and '_'.
                return Convert.ToBase64String(etag.ToArray()).Replace('+', '-').Replace('/', '_');
            }
        }
    }
}
