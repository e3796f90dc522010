/*
 * Keeps the in-memory list of download tasks for the signed-in account, backed by the LiteDB
 * "downloads" collection and a ".downloading" JSON sidecar beside each unfinished file. Two
 * actions registered on the global timer drive the tasks. One starts at most one Waiting task per
 * tick within the parallel limit, fetching a fresh address for tasks owned by the current account;
 * the other re-requests addresses for long-running tasks. ReloadTasks fills the list for an
 * account, CreateTask and the start, stop and remove methods edit it, and the status handler keeps
 * each sidecar in step with its engine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AcceleriderLite.Forms;
using AcceleriderLite.Network.DownloadEngine;
using LiteDB;
using Newtonsoft.Json;

namespace AcceleriderLite.Models
{
    public class DownloadTaskManager
    {
        public static DownloadTaskManager Manager { get; } = new DownloadTaskManager();

        /// <summary>
        /// Keys are positions 0..Count-1: new tasks are added under TaskList.Count, and RemoveAtId
        /// renumbers the rest so that key stays free.
        /// </summary>
        public Dictionary<int, DownloadTaskItem> TaskList { get; } = new Dictionary<int, DownloadTaskItem>();

        /// <summary>
        /// Only the starter timer action reads this; StopAndSave clears it while it stops tasks.
        /// </summary>
        public bool AutoManager { get; set; } = true;

        /// <summary>
        /// Own tasks whose address request has not returned yet; they hold a parallel slot and are
        /// not picked again.
        /// </summary>
        private readonly ConcurrentDictionary<DownloadTaskItem, bool> _starting = new ConcurrentDictionary<DownloadTaskItem, bool>();

        private DownloadTaskManager()
        {
            GlobalTimer.Actions.Add(() =>
            {
                if (!AutoManager) return;
                var list = TaskList.Values.ToArray();
                // Tasks still fetching an address count toward the limit. For example, with a
                // limit of 3, two downloading tasks and one starting task give 3, so nothing new
                // starts this tick.
                if (list.Count(v => v.Engine.Status == DownloadStatusEnum.Downloading) + _starting.Count >= Config.DefaultConfig.DownloadParallelTasks) return;
                DownloadTaskItem task = list.FirstOrDefault(v => v.Engine.Status == DownloadStatusEnum.Waiting && !_starting.ContainsKey(v));
                if (task == null) return;
                // A task not owned by the current account can start only when its author is 0 and
                // it already has a stored URL. It then starts on that URL with no new address
                // request; any other such task stays Waiting.
                if (task.Author != MainForm.CurrentAccount.Identity)
                {
                    if (task.Author != 0L || string.IsNullOrEmpty(task.Engine.Info.DownloadUrl)) return;
                    task.LastUpdate = DateTime.Now;
                    task.Engine.StartDownload();
                }
                else
                {
                    StartWithFreshAddress();
                }
                return;

                // async void local function that captures task; a failed address request comes
                // back as null from GetDownloadAddressAsync rather than as an exception here.
                async void StartWithFreshAddress()
                {
                    // The task stays Waiting until this await returns, so it is marked as starting
                    // until it has left Waiting.
                    _starting[task] = true;
                    var url = await GetDownloadAddressAsync(task);
                    if (string.IsNullOrEmpty(url))
                    {
                        LogHelper.Error($"Task {task.FilePath} download address is empty or null. failed.");
                        // Setting Failed keeps the starter from choosing this task again on every
                        // tick.
                        task.Engine.Status = DownloadStatusEnum.Failed;
                        _starting.TryRemove(task, out _);
                        return;
                    }

                    task.Engine.Info.DownloadUrl = url;
                    // The configured limit is multiplied by 1024, e.g. 300 becomes 307200.
                    task.Engine.Info.Limiter.Limit = 1024L * Config.DefaultConfig.DownloadSpeedLimit;
                    task.LastUpdate = DateTime.Now;
                    task.Engine.StartDownload();
                    _starting.TryRemove(task, out _);
                }
            });
            // Refreshes the address of each running task with a nonzero author once more than 5
            // minutes have passed since LastUpdate. A task last updated at 10:00 is refreshed on
            // the first tick after 10:05. This action does not check AutoManager.
            GlobalTimer.Actions.Add(async () =>
            {
                foreach (var pair in TaskList.ToArray().Where(v =>
                    v.Value.Engine.Status == DownloadStatusEnum.Downloading && v.Value.Author != 0L))
                {
                    if (DateTime.Now - pair.Value.LastUpdate <= TimeSpan.FromMinutes(5)) continue;
                    var url = await GetDownloadAddressAsync(pair.Value);
                    // On failure LastUpdate is left unchanged, so the refresh is tried again on
                    // the next tick.
                    if (string.IsNullOrEmpty(url)) continue;
                    LogHelper.Info("Refresh task " + pair.Value.FilePath + " download address.");
                    pair.Value.Engine.Info.DownloadUrl = url;
                    pair.Value.LastUpdate = DateTime.Now;
                }
            });
        }

        /// <summary>
        /// The current account's address for the task; null when the request fails, so a network
        /// error is handled like an empty answer instead of escaping the timer callback.
        /// </summary>
        private static async Task<string> GetDownloadAddressAsync(DownloadTaskItem task)
        {
            try
            {
                return await MainForm.CurrentAccount.GetDownloadAddressByPathAsync(task.AuthorPath);
            }
            catch (Exception ex)
            {
                LogHelper.Error("Task " + task.FilePath + " download address request failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Stops and saves running tasks, then rebuilds the list from this account's records plus
        /// those with author 0. A record with a sidecar gets an engine from the saved info, one
        /// with only the target file is shown as Completed, and one with neither is deleted from
        /// the database.
        /// </summary>
        public void ReloadTasks(long authorId)
        {
            var col = Program.Database.GetCollection<DownloadTaskItem>("downloads");
            if (TaskList.Count > 0)
            {
                StopAndSave();
            }

            TaskList.Clear();
            foreach (var v in col.Query().Where(v => v.Author == authorId || v.Author == 0L).ToArray())
            {
                if (!File.Exists(v.FilePath) && !File.Exists(v.FilePath + ".downloading"))
                {
                    LogHelper.Info("Task " + v.FilePath + " data file & downloading file not found. deleted");
                    col.Delete(v.Id);
                    continue;
                }

                if (!File.Exists(v.FilePath + ".downloading"))
                {
                    v.Engine = new HttpDownloader()
                    {
                        Status = DownloadStatusEnum.Completed,
                        Info = new DownloadTaskInfo()
                        {
                            DownloadPath = v.FilePath
                        }
                    };
                    TaskList.Add(TaskList.Count, v);
                    continue;
                }

                try
                {
                    DownloadTaskInfo info =
                        JsonConvert.DeserializeObject<DownloadTaskInfo>(File.ReadAllText(v.FilePath + ".downloading"));

                    // A second record with the same download path is skipped for this session but
                    // stays in the database.
                    if (TaskList.All(c => c.Value.Engine.Info.DownloadPath != info.DownloadPath))
                    {
                        v.Engine = HttpDownloader.GetTaskByInfo(info);
                        TaskList.Add(TaskList.Count, v);
                    }
                }
                catch (IOException ex)
                {
                    // A sidecar that cannot be read or parsed leaves the task out of the list but
                    // keeps its record.
                    LogHelper.Error("Error to load task " + v.FilePath, ex);
                }
                catch (JsonException exs)
                {
                    LogHelper.Error("Error to load task " + v.FilePath, exs);
                }
            }

            foreach (var item in TaskList.Values)
            {
                // The handler is attached here for every loaded task, including the Completed
                // placeholders.
                item.Engine.DownloadStatusChangedEvent += Task_DownloadStatusChangedEvent;
            }

            LogHelper.Info($"{TaskList.Count} download tasks loaded.");
        }

        public void CreateTask(long author, string authorPath, DownloadTaskInfo info)
        {
            ILiteCollection<DownloadTaskItem> col = Program.Database.GetCollection<DownloadTaskItem>("downloads");
            var task = new DownloadTaskItem()
            {
                Id = ObjectId.NewObjectId(),
                Author = author,
                AuthorPath = authorPath,
                FilePath = info.DownloadPath,
                Engine = HttpDownloader.GetTaskByInfo(info)
            };
            // The sidecar is written before the record is inserted; its presence is what makes
            // ReloadTasks treat the task as unfinished.
            info.Save(info.DownloadPath + ".downloading");
            task.Engine.DownloadStatusChangedEvent += Task_DownloadStatusChangedEvent;
            col.Insert(task);
            TaskList.Add(TaskList.Count, task);
            LogHelper.Info("Download task " + Path.GetFileName(info.DownloadPath) + " created.");
        }

        private void Task_DownloadStatusChangedEvent(DownloadStatusEnum oldStatus, DownloadStatusEnum newStatus,
            HttpDownloader sender)
        {
            LogHelper.Info($"Download task {sender.Info.DownloadPath} status changed: {oldStatus} -> {newStatus}");
            // Deleting the sidecar on completion makes the next reload rebuild this task as a
            // Completed placeholder.
            if (newStatus == DownloadStatusEnum.Completed)
            {
                if (File.Exists(sender.Info.DownloadPath + ".downloading"))
                {
                    File.Delete(sender.Info.DownloadPath + ".downloading");
                }
            }

            if (newStatus == DownloadStatusEnum.Paused)
            {
                // Pausing writes the current info back to the sidecar so a reload resumes from it.
                sender.Info.Save(sender.Info.DownloadPath + ".downloading");
            }
        }

        public void StopAndSave()
        {
            // Turned off while the snapshot of downloading tasks is stopped, so the starter does
            // not begin another one in between. It is set back to true afterwards even if it was
            // false before.
            AutoManager = false;
            foreach (DownloadTaskItem v in TaskList.Values.Where(v => v.Engine.Status == DownloadStatusEnum.Downloading).ToArray())
            {
                v.Engine.StopAndSave();
            }

            AutoManager = true;
        }

        public void StopAndSaveAtId(int id)
        {
            if (!TaskList.ContainsKey(id)) return;
            if (TaskList[id].Engine.Status == DownloadStatusEnum.Downloading)
            {
                TaskList[id].Engine.StopAndSave();
            }
        }

        public void StartTaskAtId(int id)
        {
            if (!TaskList.ContainsKey(id)) return;
            if (TaskList[id].Engine.Status != DownloadStatusEnum.Downloading &&
                TaskList[id].Engine.Status != DownloadStatusEnum.Completed)
            {
                // Only marks the task Waiting; the starter timer action starts it when a slot is
                // free. Downloading and Completed tasks are left alone.
                TaskList[id].Engine.Status = DownloadStatusEnum.Waiting;
            }
        }

        public void RemoveAtId(int[] id, bool delFile = false)
        {
            // Ids are resolved against the current keys. Renumbering waits until after the loop,
            // so later ids in the array still point at the tasks the caller meant.
            var list = id.Where(v => TaskList.ContainsKey(v)).Select(v => TaskList[v]);
            var col = Program.Database.GetCollection<DownloadTaskItem>("downloads");
            foreach (DownloadTaskItem item in list)
            {
                if (item.Engine.Status == DownloadStatusEnum.Downloading)
                {
                    item.Engine.StopAndSave(delFile);
                }

                // The sidecar is deleted whether or not the target file is kept.
                if (File.Exists(item.Engine.Info.DownloadPath + ".downloading"))
                {
                    File.Delete(item.Engine.Info.DownloadPath + ".downloading");
                }

                if (delFile)
                {
                    try
                    {
                        File.Delete(item.FilePath);
                    }
                    catch (Exception ex)
                    {
                        // A failed file delete is reported in a message box, and removal of the
                        // task record continues.
                        System.Windows.Forms.MessageBox.Show("文件 " + Path.GetFileName(item.FilePath) + " 删除失败: " +
                                                             ex.Message);
                    }
                }

                col.Delete(item.Id);
                // Removed by matching Id rather than by the key that was passed in.
                TaskList.Remove(TaskList.First(v => v.Value.Id == item.Id).Key);
            }

            // Rekeys the remaining tasks to 0..Count-1, e.g. keys 0, 2 and 3 left after removing 1
            // become 0, 1 and 2.
            var values = TaskList.ToArray();
            TaskList.Clear();
            foreach (var v in values)
            {
                TaskList.Add(TaskList.Count, v.Value);
            }
        }
    }
}
