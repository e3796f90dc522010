/*
 * Keeps the upload task list for the signed-in account, backed by the LiteDB "uploads" collection
 * and a ".uploading" JSON sidecar per unfinished file. A timer action starts Waiting uploads
 * within UploadParallelTasks. A task with no upload URL is first hashed and given a token on a
 * background task, and the item's Hashing flag marks it busy meanwhile. ReloadTasks fills the list
 * for one account, and the status handler deletes or rewrites the sidecar as engines complete or
 * pause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AcceleriderLite.Models.SixPan;
using AcceleriderLite.Network.UploadEngine;
using LiteDB;
using Newtonsoft.Json;

namespace AcceleriderLite.Models
{
    public class UploadTaskManager
    {
        public static UploadTaskManager Manager { get; } = new UploadTaskManager();

        /// <summary>
        /// Keyed 0..Count-1 as in the download manager: adds use TaskList.Count and RemoveAtId
        /// renumbers.
        /// </summary>
        public Dictionary<int, UploadTaskItem> TaskList { get; } = new Dictionary<int, UploadTaskItem>();

        public bool AutoManager { get; set; } = true;

        private UploadTaskManager()
        {
            GlobalTimer.Actions.Add(() =>
            {
                // Hashing tasks count as busy, so a file still being hashed holds one of the
                // UploadParallelTasks slots.
                if (TaskList.Count(v => v.Value.Status == UploadTaskStatusEnum.Uploading ||
                                        v.Value.Status == UploadTaskStatusEnum.Hashing) >=
                    Config.DefaultConfig.UploadParallelTasks) return;
                UploadTaskItem task = TaskList.FirstOrDefault(v => v.Value.Status == UploadTaskStatusEnum.Waiting).Value;
                if (task == null) return;
                // An empty UploadUrl means the task has no token yet. Setting Hashing before the
                // background work starts makes Status report Hashing, so later ticks neither pick
                // it again nor exceed the limit.
                if (string.IsNullOrEmpty(task.Engine.Info.UploadUrl))
                {
                    task.Hashing = true;
                    // The async lambda runs without being awaited; its own catch logs any failure
                    // of hashing, the token request or the start.
                    Task.Factory.StartNew<Task>(async () =>
                    {
                        try
                        {
                            // Hashes the whole local file on the background task rather than in
                            // the timer callback.
                            string etag = HashTool.ETag.ComputeEtag(task.FilePath);
                            LogHelper.Info("File " + task.FilePath + " E-tag: " + etag);
                            UploadTokenResult uploadToken =
                                await Forms.MainForm.CurrentAccount.GetUploadTokenAsync(task.AccessPath, task.FileName,
                                    etag);
                            // A cached answer completes the task without sending any data.
                            if (uploadToken.Cached)
                            {
                                LogHelper.Info("File " + task.FilePath + " already exists.");
                                task.Engine.Status = UploadTaskStatusEnum.Completed;
                            }
                            else
                            {
                                task.Engine.Info.Token = uploadToken.UploadToken;
                                task.Engine.Info.UploadUrl = uploadToken.UploadUrl;
                                // Init runs before Save, so the sidecar holds the token and URL; a
                                // later reload then finds UploadUrl set and skips hashing.
                                task.Engine.Info.Init();
                                task.Engine.Info.Save(task.FilePath + ".uploading");
                                task.Engine.StartUpload();

                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("Parse upload task error.", ex);
                        }

                        // Cleared on success and failure alike. The catch path leaves the engine
                        // status unchanged, so a task that was Waiting is picked again on a later
                        // tick.
                        task.Hashing = false;
                    });
                    return;
                }

                // Tasks that already have an upload URL, such as ones reloaded from a sidecar,
                // start directly.
                task.Engine.StartUpload();
            });
        }

        public void ReloadTasks(long authorId)
        {
            var col = Program.Database.GetCollection<UploadTaskItem>("uploads");
            if (TaskList.Count > 0)
            {
                StopAndSave();
            }

            TaskList.Clear();
            // Unlike downloads, only this account's records are loaded; author-0 records are not
            // included.
            foreach (var v in col.Query().Where(v => v.Author == authorId).ToArray())
            {
                // Records with neither the file nor the sidecar are deleted; ones with only the
                // file become Completed placeholders that get no status handler.
                if (!File.Exists(v.FilePath) && !File.Exists(v.FilePath + ".uploading"))
                {
                    LogHelper.Info("Task " + v.FilePath + " data file & uploading file not found. deleted");
                    col.Delete(v.Id);
                    continue;
                }

                if (!File.Exists(v.FilePath + ".uploading"))
                {
                    v.Engine = new SixUploader()
                    {
                        Info = new UploadTaskInfo()
                        {
                            FilePath = v.FilePath
                        },
                        Status = UploadTaskStatusEnum.Completed
                    };
                    TaskList.Add(TaskList.Count, v);
                    continue;
                }

                try
                {
                    UploadTaskInfo info =
                        JsonConvert.DeserializeObject<UploadTaskInfo>(File.ReadAllText(v.FilePath + ".uploading"));
                    // A duplicate file path is skipped for this session with its record kept; read
                    // or parse errors below are logged and also skip the task.
                    if (TaskList.All(c => c.Value.Engine.Info.FilePath != info.FilePath))
                    {
                        v.Engine = new SixUploader() { Info = info };
                        v.Engine.UploadStatusChangedEvent += UploadStatusChangedEvent;
                        TaskList.Add(TaskList.Count, v);
                    }
                }
                catch (IOException ex)
                {
                    LogHelper.Error("Error to load task", ex);
                }
                catch (JsonException exs)
                {
                    LogHelper.Error("Error to load task", exs);
                }
            }

            LogHelper.Info($"{TaskList.Count} upload tasks loaded.");
        }

        public void StopAndSaveAtId(int id)
        {
            if (!TaskList.ContainsKey(id)) return;
            if (TaskList[id].Status == UploadTaskStatusEnum.Uploading)
            {
                TaskList[id].Engine.StopAndSave();
            }
        }

        public void StartTaskAtId(int id)
        {
            if (!TaskList.ContainsKey(id)) return;
            if (TaskList[id].Status != UploadTaskStatusEnum.Completed &&
                TaskList[id].Status != UploadTaskStatusEnum.Uploading &&
                TaskList[id].Status != UploadTaskStatusEnum.Hashing)
            {
                // Only marks the engine Waiting, and the timer action starts it later. Nothing
                // changes while the task is Completed, Uploading or Hashing.
                TaskList[id].Engine.Status = UploadTaskStatusEnum.Waiting;
            }
        }

        public void CreateTask(long author, string accessPath, string filePath)
        {
            ILiteCollection<UploadTaskItem> col = Program.Database.GetCollection<UploadTaskItem>("uploads");
            var info = new UploadTaskInfo()
            {
                FilePath = filePath,
                Threads = Config.DefaultConfig.UploadThreads
            };
            var task = new UploadTaskItem()
            {
                Id = ObjectId.NewObjectId(),
                AccessPath = accessPath,
                FileName = Path.GetFileName(filePath),
                Author = author,
                FilePath = filePath,
                Engine = new SixUploader()
                {
                    Info = info,
                }
            };
            task.Engine.UploadStatusChangedEvent += UploadStatusChangedEvent;
            // The sidecar is saved without an upload URL, so the first timer pick hashes the file
            // and requests a token.
            task.Engine.Info.Save(filePath + ".uploading");
            col.Insert(task);
            TaskList.Add(TaskList.Count, task);
            LogHelper.Info("Upload task " + Path.GetFileName(filePath) + " created.");
        }

        public void StopAndSave()
        {
            // Turned off during the loop and set back to true afterwards, even if it was false
            // before.
            AutoManager = false;
            foreach (UploadTaskItem v in TaskList.Values.Where(v => v.Engine.Status == UploadTaskStatusEnum.Uploading).ToArray())
            {
                v.Engine.StopAndSave();
            }

            AutoManager = true;
        }

        public void RemoveAtId(int[] id)
        {
            // Ids resolve against the keys as they were before the call, since renumbering happens
            // after the loop.
            var list = id.Where(v => TaskList.ContainsKey(v)).Select(v => TaskList[v]);
            var col = Program.Database.GetCollection<DownloadTaskItem>("uploads");
            foreach (UploadTaskItem item in list)
            {
                if (item.Status == UploadTaskStatusEnum.Uploading)
                {
                    item.Engine.StopAndSave();
                }

                if (File.Exists(item.Engine.Info.FilePath + ".uploading"))
                {
                    File.Delete(item.Engine.Info.FilePath + ".uploading");
                }

                col.Delete(item.Id);
                TaskList.Remove(TaskList.First(v => v.Value.Id == item.Id).Key);
            }

            // After removal the rest are rekeyed 0..Count-1, e.g. 0, 2 and 3 become 0, 1 and 2.
            var values = TaskList.ToArray();
            TaskList.Clear();
            foreach (var v in values)
            {
                TaskList.Add(TaskList.Count, v.Value);
            }
        }

        private void UploadStatusChangedEvent(UploadTaskStatusEnum oldStatus, UploadTaskStatusEnum newStatus,
            SixUploader sender)
        {
            LogHelper.Info($"Upload task {sender.Info.FilePath} status changed {oldStatus}->{newStatus}");
            // The sidecar is removed on completion so a reload shows a Completed placeholder. On
            // pause the info is rewritten so a resumed upload keeps its progress and token.
            if (newStatus == UploadTaskStatusEnum.Completed)
            {
                File.Delete(sender.Info.FilePath + ".uploading");
            }

            if (newStatus == UploadTaskStatusEnum.Paused)
            {
                sender.Info.Save(sender.Info.FilePath + ".uploading");
            }
        }
    }
}
