/*
 * Downloads one URL over several parallel range requests, each writing into its own part of a
 * pre-sized local file. Progress lives in DownloadTaskInfo.Ranges, which is saved as JSON beside
 * the file on stop and reused by the next start to resume. StartDownload learns the length, splits
 * the ranges, runs FetchRangeAsync for each unfinished range and then sets the final status.
 * StopAndSave cancels the run. One SpeedLimiter per task throttles all of its range readers
 * together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using AcceleriderLite.Models;
using Newtonsoft.Json;

namespace AcceleriderLite.Network.DownloadEngine
{
    public enum DownloadStatusEnum
    {
        Waiting,
        Downloading,
        Paused,
        Completed,
        Failed
    }

    public delegate void DownloadStatusChangedHandler(DownloadStatusEnum oldStatus, DownloadStatusEnum newStatus, HttpDownloader sender);

    /// <summary>
    /// Shared by the connections of one task; Limit is in bytes per second, 0 or less for none.
    /// </summary>
    public class SpeedLimiter
    {
        public long Limit { get; set; }

        /// <summary>
        /// The start of the current counting window and the bytes taken since then.
        /// </summary>
        private DateTime _start = DateTime.Now;
        private long _bytes;

        /// <summary>
        /// Blocks the caller until the bytes taken since the window start fit the limit. Example:
        /// with Limit 1000 on a fresh window, Take(500) sleeps about 0.5 s.
        /// </summary>
        public void Take(int bytes)
        {
            if (Limit <= 0) return;
            TimeSpan wait;
            lock (this)
            {
                // The window restarts once more than a second has passed beyond the time already
                // due, so idle time cannot be spent later as a burst.
                if (DateTime.Now - _start > TimeSpan.FromSeconds(1 + (double)_bytes / Limit))
                {
                    _start = DateTime.Now;
                    _bytes = 0;
                }
                _bytes += bytes;
                wait = _start.AddSeconds((double)_bytes / Limit) - DateTime.Now;
            }
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }
    }

    public class DownloadRange
    {
        public long From { get; set; }

        /// <summary>
        /// Exclusive end.
        /// </summary>
        public long To { get; set; }

        public long Done { get; set; }

        /// <summary>
        /// The bytes still missing from the range. It is derived, so it is left out of the JSON.
        /// </summary>
        [JsonIgnore]
        public long Left => To - From - Done;
    }

    public class DownloadTaskInfo
    {
        public string DownloadUrl { get; set; }

        public string DownloadPath { get; set; }

        public long ContentLength { get; set; }

        public int Threads { get; set; } = 4;

        public List<DownloadRange> Ranges { get; set; } = new List<DownloadRange>();

        public SpeedLimiter Limiter { get; set; } = new SpeedLimiter();

        [JsonIgnore]
        public long DownloadedSize => Ranges.Sum(r => r.Done);

        public void Save(string path) => File.WriteAllText(path, JsonConvert.SerializeObject(this));
    }

    public class HttpDownloader
    {
        private const int Retries = 3;
        private DownloadStatusEnum _status;
        private CancellationTokenSource _cts;

        public DownloadTaskInfo Info { get; set; }

        public event DownloadStatusChangedHandler DownloadStatusChangedEvent;

        /// <summary>
        /// The event fires only on a real change, and it runs on whichever thread set the status.
        /// </summary>
        public DownloadStatusEnum Status
        {
            get => _status;
            set
            {
                if (_status == value) return;
                var old = _status;
                _status = value;
                DownloadStatusChangedEvent?.Invoke(old, value, this);
            }
        }

        public static HttpDownloader GetTaskByInfo(DownloadTaskInfo info) => new HttpDownloader { Info = info };

        /// <summary>
        /// This is async void, so it returns at the first await, and callers learn the outcome only
        /// through Status and its event.
        /// </summary>
        public async void StartDownload()
        {
            if (Status == DownloadStatusEnum.Downloading) return;
            // A new token source is made for each run. The local copy lets this run test its own
            // cancellation after a later run replaces _cts.
            var cts = _cts = new CancellationTokenSource();
            Status = DownloadStatusEnum.Downloading;
            try
            {
                using (var client = new HttpClient())
                {
                    // The length is probed with a headers-only GET and only when it is unknown. A
                    // missing Content-Length leaves it at 0.
                    if (Info.ContentLength <= 0)
                    {
                        using (var response = await client.GetAsync(Info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                            Info.ContentLength = response.EnsureSuccessStatusCode().Content.Headers.ContentLength ?? 0;
                    }
                    if (Info.Ranges.Count == 0)
                    {
                        // Ranges use ceiling division. Example: 10 bytes over 4 threads gives a
                        // size of 3 and ranges 0-3, 3-6, 6-9 and 9-10. Saved ranges are kept, so a
                        // resumed task keeps its split.
                        var size = Math.Max(1, (Info.ContentLength + Info.Threads - 1) / Math.Max(1, Info.Threads));
                        for (long from = 0; from < Info.ContentLength; from += size)
                            Info.Ranges.Add(new DownloadRange { From = from, To = Math.Min(from + size, Info.ContentLength) });
                    }
                    // OpenOrCreate keeps bytes from an earlier run. SetLength sizes the file so
                    // each range writes at its own offset, and ReadWrite sharing lets the range
                    // streams open it at the same time.
                    using (var file = new FileStream(Info.DownloadPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                        file.SetLength(Info.ContentLength);
                    await Task.WhenAll(Info.Ranges.Where(r => r.Left > 0).Select(r => FetchRangeAsync(client, r, cts.Token)));
                }
                // After a stop, the Paused status set by StopAndSave is left in place.
                if (!cts.IsCancellationRequested) Status = DownloadStatusEnum.Completed;
            }
            catch (Exception ex)
            {
                if (cts.IsCancellationRequested) return;
                LogHelper.Error("Download " + Info.DownloadPath + " failed.", ex);
                Status = DownloadStatusEnum.Failed;
            }
        }

        /// <summary>
        /// A broken-off answer is asked again from where it stopped, up to Retries times.
        /// </summary>
        private async Task FetchRangeAsync(HttpClient client, DownloadRange range, CancellationToken token)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, Info.DownloadUrl);
                    // The Range header's end is inclusive, hence To - 1. Starting at From + Done
                    // resumes a range. Example: From 0, To 3, Done 1 asks for bytes=1-2.
                    request.Headers.Range = new RangeHeaderValue(range.From + range.Done, range.To - 1);
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        // Any answer other than 206 counts as a failure, because a full 200 body
                        // would put the wrong bytes at this offset.
                        if (response.StatusCode != HttpStatusCode.PartialContent)
                            throw new HttpRequestException("Range request answered " + (int)response.StatusCode);
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var file = new FileStream(Info.DownloadPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                        {
                            file.Position = range.From + range.Done;
                            var buffer = new byte[65536];
                            int read;
                            // Each read is capped at Left, so the loop never writes past the range
                            // end.
                            while (range.Left > 0 && (read = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, range.Left), token)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                file.Write(buffer, 0, read);
                                range.Done += read;
                                Info.Limiter.Take(read);
                            }
                        }
                    }
                    if (range.Left > 0) throw new IOException("Range answer broke off.");
                    return;
                }
                catch (Exception ex) when (attempt < Retries && !token.IsCancellationRequested)
                {
                    LogHelper.Error($"Range {range.From}-{range.To} of {Info.DownloadPath} retried.", ex);
                }
            }
        }

        /// <summary>
        /// Cancels the run and, unless the file is being deleted, writes the Ranges and their Done
        /// counts to "&lt;path&gt;.downloading" for a later resume.
        /// </summary>
        public void StopAndSave(bool delFile = false)
        {
            _cts?.Cancel();
            if (!delFile) Info.Save(Info.DownloadPath + ".downloading");
            Status = DownloadStatusEnum.Paused;
        }
    }
}
