/*
 * The main window for one signed-in account. It has four tabs: a cloud file browser, the download
 * and upload task lists held by the DownloadTaskManager and UploadTaskManager singletons, and
 * offline downloads. _path holds the open cloud folder, which is the target for new folders,
 * uploads and added offline tasks. A GlobalTimer action moves RefreshTasks onto the UI thread so
 * the task lists stay current. The constructor stores the form in a static field so AppendTab can
 * add pages, and plugins load only once the form's Load event fires.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AcceleriderLite.Extensions;
using AcceleriderLite.Models;
using AcceleriderLite.Models.Config;
using AcceleriderLite.Models.SixPan;
using AcceleriderLite.Network.DownloadEngine;
using AcceleriderLite.Plugin;

namespace AcceleriderLite.Forms
{
    public class MainForm : Form
    {
        /// <summary>
        /// Set by the latest constructor. AppendTab needs a MainForm to exist before it is called.
        /// </summary>
        private static MainForm _instance;
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
        private readonly ToolStripMenuItem _pluginMenu = new ToolStripMenuItem("插件");
        private readonly Label _pathLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly TextBox _folderName = new TextBox { Width = 120 };
        private readonly TextBox _link = new TextBox { Width = 300 };
        private readonly TextBox _offlineLink = new TextBox { Width = 300 };
        private readonly TextBox _offlinePassword = new TextBox { Width = 80 };
        private readonly Label _offlineResult = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly ListView _files = NewList("名称", "大小", "时间");
        private readonly ListView _downloads = NewList("名称", "进度", "状态");
        private readonly ListView _uploads = NewList("名称", "进度", "状态");
        private readonly ListView _offline = NewList("名称", "状态", "进度");
        /// <summary>
        /// Holds the result of the last ParseOffline call. AddOffline reads its TaskHash.
        /// </summary>
        private OfflineParseResult _parsed;
        /// <summary>
        /// Holds the cloud folder now shown. It starts at root and changes only in ShowFiles.
        /// </summary>
        private string _path = "/";

        public static SixAccount CurrentAccount { get; set; }

        public List<PluginBase> Plugins { get; private set; } = new List<PluginBase>();

        public MainForm(SixAccount account)
        {
            _instance = this;
            CurrentAccount = account;
            Text = "AcceleriderLite";
            ClientSize = new Size(900, 600);
            // At root, GetParentPath returns "/", so the parent button stays at root.
            _tabs.TabPages.Add(NewPage("文件", _files,
                NewButton("上级", async () => await OpenFolderAsync(_path.GetParentPath())),
                NewButton("刷新", async () => await OpenFolderAsync(_path)),
                _folderName, NewButton("新建文件夹", CreateFolder),
                NewButton("删除", DeleteFiles), NewButton("下载", DownloadFiles), NewButton("上传", UploadFile), _pathLabel));
            // Row indices from Selected are passed to the manager as task ids.
            _tabs.TabPages.Add(NewPage("下载", _downloads,
                NewButton("开始", () => Selected(_downloads).ForEach(DownloadTaskManager.Manager.StartTaskAtId)),
                NewButton("暂停", () => Selected(_downloads).ForEach(DownloadTaskManager.Manager.StopAndSaveAtId)),
                NewButton("删除", () => DownloadTaskManager.Manager.RemoveAtId(Selected(_downloads).ToArray())),
                NewButton("删除(含文件)", () => DownloadTaskManager.Manager.RemoveAtId(Selected(_downloads).ToArray(), true)),
                _link, NewButton("添加链接", AddLinkTask)));
            _tabs.TabPages.Add(NewPage("上传", _uploads,
                NewButton("开始", () => Selected(_uploads).ForEach(UploadTaskManager.Manager.StartTaskAtId)),
                NewButton("暂停", () => Selected(_uploads).ForEach(UploadTaskManager.Manager.StopAndSaveAtId)),
                NewButton("删除", () => UploadTaskManager.Manager.RemoveAtId(Selected(_uploads).ToArray()))));
            _tabs.TabPages.Add(NewPage("离线下载", _offline, new Label { Text = "链接", AutoSize = true, Anchor = AnchorStyles.Left }, _offlineLink,
                new Label { Text = "密码", AutoSize = true, Anchor = AnchorStyles.Left }, _offlinePassword,
                NewButton("解析", ParseOffline), NewButton("添加", AddOffline), NewButton("刷新", RefreshOffline), _offlineResult));
            var menu = new MenuStrip();
            menu.Items.Add(_pluginMenu);
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(_status);
            Controls.AddRange(new Control[] { _tabs, menu, statusStrip });
            MainMenuStrip = menu;
            // Only a single selected directory opens. Its children come from the file object
            // itself rather than from a path lookup.
            _files.DoubleClick += async (s, e) =>
            {
                if (_files.SelectedItems.Count == 1 && _files.SelectedItems[0].Tag is SixFile file && file.IsDir)
                    ShowFiles(file.FilePath, await file.GetChildrenAsync());
            };
            // Both managers reload the saved tasks belonging to this account's Identity.
            DownloadTaskManager.Manager.ReloadTasks(account.Identity);
            UploadTaskManager.Manager.ReloadTasks(account.Identity);
            GlobalTimer.Actions.Add(() =>
            {
                // BeginInvoke throws when the form has no window handle, so the action checks for
                // a handle and a live form first. RefreshTasks then runs on the UI thread.
                if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)RefreshTasks);
            });
            // Plugins load here rather than in the constructor, so _instance is already set if one
            // calls AppendTab.
            Load += async (s, e) =>
            {
                LoadPlugins();
                await OpenFolderAsync("/");
            };
        }

        public static void AppendTab(string title, Form form)
        {
            // A form must stop being top-level before it can sit inside a tab page as a child
            // control.
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Dock = DockStyle.Fill;
            var page = new TabPage(title);
            page.Controls.Add(form);
            _instance._tabs.TabPages.Add(page);
            form.Show();
        }

        private void LoadPlugins()
        {
            // Replaces the Plugins list. Each plugin gets a menu entry showing its disabled
            // description and, when it has settings, a settings item, and then OnLoad is called.
            Plugins = PluginBase.LoadPlugins(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins"));
            foreach (var plugin in Plugins)
            {
                var item = new ToolStripMenuItem(plugin.PluginName);
                item.DropDownItems.Add(new ToolStripMenuItem(plugin.Description) { Enabled = false });
                if (plugin.HasSetting) item.DropDownItems.Add("设置", null, (s, e) => plugin.OnOpenSetting());
                _pluginMenu.DropDownItems.Add(item);
                plugin.OnLoad();
                LogHelper.Info("Plugin " + plugin.PluginName + " loaded.");
            }
        }

        private async Task OpenFolderAsync(string path) => ShowFiles(path, await CurrentAccount.GetFileListByPathAsync(path));

        /// <summary>
        /// This is async void, so a caller awaiting OpenFolderAsync resumes once the list is
        /// filled, while the status-bar refresh may still be running.
        /// </summary>
        private async void ShowFiles(string path, List<SixFile> files)
        {
            _path = path;
            _pathLabel.Text = path;
            _files.Items.Clear();
            // OrderBy on !IsDir puts directories (false) before files (true). The sort is stable,
            // so the listing order is otherwise kept.
            foreach (var file in files.OrderBy(f => !f.IsDir))
            {
                // CreateTime is read as Unix milliseconds. Directories show no size.
                _files.Items.Add(new ListViewItem(new[] { file.FileName, file.IsDir ? "" : FormatSize(file.FileSize),
                    DateTimeOffset.FromUnixTimeMilliseconds(file.CreateTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm") }) { Tag = file });
            }
            await CurrentAccount.RefreshUserInfoAsync();
            _status.Text = $"{CurrentAccount.Username}  空间 {FormatSize(CurrentAccount.UsedSpace)} / {FormatSize(CurrentAccount.TotalSpace)}  离线配额 {CurrentAccount.OfflineUsed} / {CurrentAccount.OfflineQuota}";
        }

        /// <summary>
        /// Rebuilt from the item Tags on every read, so each use reflects the current selection.
        /// </summary>
        private List<SixFile> SelectedFiles => _files.SelectedItems.Cast<ListViewItem>().Select(v => (SixFile)v.Tag).ToList();

        private async void CreateFolder()
        {
            if (string.IsNullOrWhiteSpace(_folderName.Text))
            {
                MessageBox.Show("请输入文件夹名称");
                return;
            }
            // Example: at "/" the new path is "/name", and at "/a" it is "/a/name".
            await CurrentAccount.CreateDirectoryAsync(_path.TrimEnd('/') + "/" + _folderName.Text.Trim());
            await OpenFolderAsync(_path);
        }

        private async void DeleteFiles()
        {
            if (SelectedFiles.Count == 0) return;
            // All selected paths go in one call, and then the folder reloads.
            await CurrentAccount.DeleteFileByPathAsync(SelectedFiles.Select(f => f.FilePath).ToArray());
            await OpenFolderAsync(_path);
        }

        private async void DownloadFiles()
        {
            foreach (var file in SelectedFiles)
            {
                // Each pair gives a local path as Key and a cloud file as Value, and each pair
                // becomes one task using that file's remote path.
                foreach (var pair in await file.CreateLocalTreeAsync(DefaultConfig.DownloadPath))
                {
                    DownloadTaskManager.Manager.CreateTask(CurrentAccount.Identity, pair.Value.FilePath,
                        new DownloadTaskInfo { DownloadPath = pair.Key, Threads = DefaultConfig.DownloadThreads });
                }
            }
            // Switches to the download tab, index 1.
            _tabs.SelectedIndex = 1;
        }

        private void UploadFile()
        {
            using (var dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                // The upload goes into the cloud folder now open. Index 2 is the upload tab.
                UploadTaskManager.Manager.CreateTask(CurrentAccount.Identity, _path, dialog.FileName);
            }
            _tabs.SelectedIndex = 2;
        }

        private void AddLinkTask()
        {
            // Only an absolute URI is accepted. A relative or empty text shows the prompt.
            if (!Uri.TryCreate(_link.Text.Trim(), UriKind.Absolute, out var uri))
            {
                MessageBox.Show("请输入下载链接");
                return;
            }
            Directory.CreateDirectory(DefaultConfig.DownloadPath);
            // The name comes from the last path segment. A URL ending in '/' gives an empty name,
            // and the file is then saved as "download".
            var name = Path.GetFileName(uri.LocalPath).FixFileName();
            // Link tasks are created with owner 0 and no remote path, unlike cloud downloads.
            DownloadTaskManager.Manager.CreateTask(0, null, new DownloadTaskInfo
            {
                DownloadUrl = uri.AbsoluteUri,
                DownloadPath = Path.Combine(DefaultConfig.DownloadPath, name == "" ? "download" : name),
                Threads = DefaultConfig.DownloadThreads
            });
            _link.Clear();
        }

        private async void ParseOffline()
        {
            _parsed = await CurrentAccount.ParseOfflineTaskAsync(_offlineLink.Text.Trim(), _offlinePassword.Text);
            // Shows the error when the parse returned one; otherwise shows the task name and size.
            _offlineResult.Text = _parsed.ErrorMessage ?? $"{_parsed.TaskName}  {FormatSize(_parsed.TaskSize)}";
        }

        private async void AddOffline()
        {
            // Does nothing until a parse has produced a TaskHash. The task is added into the open
            // folder.
            if (_parsed?.TaskHash == null) return;
            _offlineResult.Text = await CurrentAccount.AddOfflineTaskAsync(_parsed.TaskHash, _path) ? "已添加到 " + _path : "添加失败";
            RefreshOffline();
        }

        private async void RefreshOffline()
        {
            Fill(_offline, (await CurrentAccount.GetOfflineTaskListAsync())
                .Select(t => new[] { t.TaskName, $"{t.Status} {t.ErrorMessage}", t.Progress + "%" }));
        }

        private void RefreshTasks()
        {
            // Rows follow ascending task key. Progress uses integer division, for example 512 of
            // 2048 bytes gives 25. An unknown length shows 0, and a completed task shows 100.
            Fill(_downloads, DownloadTaskManager.Manager.TaskList.OrderBy(v => v.Key).Select(v => v.Value.Engine).Select(e => new[]
            {
                Path.GetFileName(e.Info.DownloadPath),
                (e.Status == DownloadStatusEnum.Completed ? 100 : e.Info.ContentLength > 0 ? e.Info.DownloadedSize * 100 / e.Info.ContentLength : 0) + "%",
                e.Status.ToString()
            }));
            // Progress is the share of blocks that have a Ctx, for example 3 of 4 gives 75.
            // Math.Max avoids division by zero when there are no blocks.
            Fill(_uploads, UploadTaskManager.Manager.TaskList.OrderBy(v => v.Key).Select(v => v.Value).Select(t => new[]
            {
                t.FileName,
                (t.Status == Network.UploadEngine.UploadTaskStatusEnum.Completed ? 100 : t.Engine.Info.Blocks.Count(b => b.Ctx != null) * 100 / Math.Max(1, t.Engine.Info.Blocks.Count)) + "%",
                t.Status.ToString()
            }));
        }

        /// <summary>
        /// Reuses the existing items: it trims extras from the end, rewrites cell texts in place
        /// and appends new rows. The selection therefore survives each timer refresh.
        /// </summary>
        private static void Fill(ListView view, IEnumerable<string[]> rows)
        {
            var list = rows.ToList();
            while (view.Items.Count > list.Count) view.Items.RemoveAt(view.Items.Count - 1);
            for (var i = 0; i < list.Count; i++)
            {
                if (i >= view.Items.Count) view.Items.Add(new ListViewItem(list[i]));
                else for (var j = 0; j < list[i].Length; j++) view.Items[i].SubItems[j].Text = list[i][j];
            }
        }

        private static List<int> Selected(ListView view) => view.SelectedIndices.Cast<int>().ToList();

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB. For example, 1536
        /// gives "1.5 KB" and 0 gives "0 B".
        /// </summary>
        private static string FormatSize(long size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            var value = (double)size;
            var unit = 0;
            for (; value >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
            return $"{value:0.##} {units[unit]}";
        }

        private static ListView NewList(params string[] columns)
        {
            var view = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            // The name column is 400 wide and every other column is 120.
            foreach (var column in columns) view.Columns.Add(column, column == "名称" ? 400 : 120);
            return view;
        }

        private static Button NewButton(string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => click();
            return button;
        }

        private static TabPage NewPage(string title, ListView list, params Control[] tools)
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(tools);
            var page = new TabPage(title);
            // Order matters because WinForms docks from the back of the z-order. The bar, added
            // last, takes the top strip, and the filled list gets the rest instead of sitting
            // under the bar.
            page.Controls.AddRange(new Control[] { list, bar });
            return page;
        }
    }
}
