/*
 * Defines the records LiteDB stores for each download and upload task. Paths and the owning
 * account id persist, while the engine and runtime state carry BsonIgnore and are rebuilt when
 * tasks are reloaded.
 */
using LiteDB;
using AcceleriderLite.Network.DownloadEngine;
using System;
using AcceleriderLite.Network.UploadEngine;

namespace AcceleriderLite.Models
{
    public class DownloadTaskItem
    {
        public ObjectId Id { get; set; }

        public string AuthorPath { get; set; }

        public long Author { get; set; }

        public string FilePath { get; set; }

        [BsonIgnore]
        public HttpDownloader Engine { get; set; }

        [BsonIgnore]
        public DateTime LastUpdate { get; set; }
    }

    public class UploadTaskItem
    {
        public ObjectId Id { get; set; }

        public string AccessPath { get; set; }

        public string FileName { get; set; }

        public long Author { get; set; }

        public string FilePath { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool Hashing { get; set; } = false;

        /// <summary>
        /// Reports Hashing while the flag is set and the engine's own status otherwise, so Engine
        /// must be assigned before this is read.
        /// </summary>
        [BsonIgnore]
        public UploadTaskStatusEnum Status => Hashing ? UploadTaskStatusEnum.Hashing : Engine.Status;

        [BsonIgnore]
        public SixUploader Engine { get; set; }
    }
}
