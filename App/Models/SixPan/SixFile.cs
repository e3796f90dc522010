/*
 * Models entries from the file-listing and offline-task endpoints, with JSON names mapped by
 * attributes. A SixFile gets its Owner from SixAccount.GetFileListByPathAsync and calls back
 * through it to list children, so a directory created any other way needs Owner set before
 * GetChildrenAsync. CreateLocalTreeAsync walks a remote directory recursively, creating local
 * folders and returning a map from each local file path to the remote file it stands for.
 */
using AcceleriderLite.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AcceleriderLite.Models.SixPan
{
    public class SixFile
    {
        [JsonProperty("identity")]
        public string Identity { get; set; }

        [JsonProperty("hash")]
        public string ETag { get; set; }

        [JsonProperty("name")]
        public string FileName { get; set; }

        [JsonProperty("path")]
        public string FilePath { get; set; }

        [JsonProperty("size")]
        public long FileSize { get; set; }

        [JsonProperty("ctime")]
        public long CreateTime { get; set; }

        [JsonProperty("directory")]
        public bool IsDir { get; set; }

        [JsonProperty("preview")]
        public bool Preview { get; set; }

        [JsonProperty("previewType")]
        public int PreviewType { get; set; }

        /// <summary>
        /// Returns the text after the last dot, or the whole name when there is no dot: "a.tar.gz"
        /// gives "gz", and "README" gives "README".
        /// </summary>
        [JsonIgnore]
        public string Suffix => this.FileName.Split('.').Last();

        [JsonIgnore]
        public SixAccount Owner { get; set; }

        public async Task<List<SixFile>> GetChildrenAsync()
        {
            // A file returns an empty list without making a request.
            if (!IsDir) return new List<SixFile>();
            return await Owner.GetFileListByPathAsync(FilePath);
        }

        /// <summary>
        /// First creates path if it is missing. A file maps path combined with its FixFileName
        /// result to itself. A directory recurses into each child with path combined with its own
        /// cleaned name, fetching children one after another. An empty remote directory never
        /// creates its own local folder, because only the recursive calls create folders.
        /// Dictionary.Add throws if two entries end up at the same local path.
        /// </summary>
        public async Task<Dictionary<string, SixFile>> CreateLocalTreeAsync(string path)
        {
            var result = new Dictionary<string, SixFile>();
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            if (!IsDir)
            {
                result.Add(Path.Combine(path, FileName.FixFileName()), this);
            }
            else
            {
                var list = await GetChildrenAsync();
                foreach (var item in list)
                {
                    var children = await item.CreateLocalTreeAsync(Path.Combine(path, FileName.FixFileName()));
                    foreach (var child in children)
                    {
                        result.Add(child.Key, child.Value);
                    }
                }
            }
            return result;
        }

    }

    /// <summary>
    /// One entry of the dataList returned by the offline-task list request.
    /// </summary>
    public class SixOfflineTask
    {
        [JsonProperty("taskIdentity")]
        public string Identity { get; set; }

        [JsonProperty("userIdentity")]
        public long AuthorIdentity { get; set; }

        [JsonProperty("createTime")]
        public long CreateTime { get; set; }

        [JsonProperty("name")]
        public string TaskName { get; set; }

        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("textLink")]
        public string Link { get; set; }

        [JsonProperty("status")]
        public SixOfflineTaskStatus Status { get; set; }

        [JsonProperty("size")]
        public long TaskSize { get; set; }

        [JsonProperty("downloadSize")]
        public long DownloadedSize { get; set; }

        [JsonProperty("progress")]
        public int Progress { get; set; }

        [JsonProperty("accessPath")]
        public string AccessPath { get; set; }

        [JsonProperty("errorCode")]
        public int ErrorCode { get; set; }

        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }
    }
}
