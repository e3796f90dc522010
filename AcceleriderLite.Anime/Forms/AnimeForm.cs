/*
 * Browses an anime schedule, searches by keyword or by "ss"/"ep" id, shows the chosen season's
 * details and episodes, and queues an episode as an offline task on the current account. The
 * form's Load event fills the timeline tree. Picking a timeline node or a search result goes
 * through the public ShowSeason to the private overload, which sets Season and refills the
 * details, cover and episode list. The offline button passes the selected episode to
 * OfflineDownloadAsync. Read-only properties expose the tree nodes, results, details text and
 * message text.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using AcceleriderLite.Anime.Models;
using AcceleriderLite.Anime.Models.Entities;
using AcceleriderLite.Forms;
using AcceleriderLite.Models.Config;

namespace AcceleriderLite.Anime.Forms
{
    public class AnimeForm : Form
    {
        /// <summary>
        /// Top-level nodes are days; their child nodes carry the episode object in Tag.
        /// </summary>
        private readonly TreeView _timeline = new TreeView { Dock = DockStyle.Fill };
        private readonly TextBox _keyword = new TextBox { Width = 160 };
        /// <summary>
        /// Shows each search result by its AnimeTitle property.
        /// </summary>
        private readonly ListBox _results = new ListBox { Dock = DockStyle.Fill, DisplayMember = "AnimeTitle" };
        private readonly PictureBox _cover = new PictureBox { Dock = DockStyle.Top, Height = 160, SizeMode = PictureBoxSizeMode.Zoom };
        private readonly Label _details = new Label { Dock = DockStyle.Top, Height = 110 };
        /// <summary>
        /// The selected item here is what the offline button queues.
        /// </summary>
        private readonly ListBox _episodes = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Title" };
        private readonly Label _message = new Label { Dock = DockStyle.Bottom, Height = 24 };

        public SeasonInfo Season { get; private set; }

        public AnimeForm()
        {
            var search = new Button { Text = "搜索", AutoSize = true };
            var offline = new Button { Text = "一键离线下载", Dock = DockStyle.Bottom };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(new Control[] { _keyword, search });
            var left = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            left.Panel1.Controls.Add(_timeline);
            // Docking is laid out from the last-added control first, so the bar takes the top and
            // _results fills what is left.
            left.Panel2.Controls.AddRange(new Control[] { _results, bar });
            // FixedPanel keeps the left pane at its width when the window is resized.
            var split = new SplitContainer { Dock = DockStyle.Fill, Width = 900, SplitterDistance = 360, FixedPanel = FixedPanel.Panel1 };
            split.Panel1.Controls.Add(left);
            // Docking goes last-added first: the offline button takes the bottom, then the cover
            // and the details stack at the top, and the episodes fill the rest.
            split.Panel2.Controls.AddRange(new Control[] { _episodes, _details, _cover, offline });
            Controls.AddRange(new Control[] { split, _message });
            search.Click += async (s, e) => await SearchAsync(_keyword.Text);
            // Day nodes have no Tag, so the cast yields null and ShowSeason does nothing.
            _timeline.AfterSelect += (s, e) => ShowSeason(e.Node.Tag as IAnimeInfo);
            _results.SelectedIndexChanged += (s, e) => ShowSeason(_results.SelectedItem as IAnimeInfo);
            offline.Click += async (s, e) => await OfflineDownloadAsync(_episodes.SelectedItem as EpisodeInfo);
            Load += async (s, e) => await LoadTimelineAsync();
        }

        public TreeNodeCollection TimelineNodes => _timeline.Nodes;

        public ListBox.ObjectCollection Results => _results.Items;

        public string Details => _details.Text;

        public string Message => _message.Text;

        public async Task LoadTimelineAsync()
        {
            // Clearing first makes a repeated call replace the tree instead of appending to it.
            _timeline.Nodes.Clear();
            foreach (var day in await BiliBiliApi.GetTimelineAsync())
            {
                var date = DateTimeOffset.FromUnixTimeSeconds(day.Time).LocalDateTime;
                // The label is like "03-05 周三", plus " (今天)" for today. DayOfWeek % 7 maps 7 to
                // index 0, so 0 and 7 both pick the first character, and 3 picks the fourth.
                var node = _timeline.Nodes.Add(date.ToString("MM-dd ") + "周" + "日一二三四五六日"[day.DayOfWeek % 7] + (day.Today ? " (今天)" : ""));
                foreach (var episode in day.Episodes)
                {
                    // Published episodes show 已更新; the others show their PublishTime as local
                    // HH:mm followed by 更新.
                    var state = episode.Published ? "已更新" : DateTimeOffset.FromUnixTimeSeconds(episode.PublishTime).LocalDateTime.ToString("HH:mm") + " 更新";
                    node.Nodes.Add(new TreeNode(episode.AnimeTitle + " [" + state + "]") { Tag = episode });
                }
                // Today's day is expanded and scrolled to the top of the tree.
                if (day.Today)
                {
                    node.Expand();
                    _timeline.TopNode = node;
                }
            }
        }

        /// <summary>
        /// "ss123" opens season 123, "ep456" the season of episode 456; other text is searched.
        /// </summary>
        public async Task SearchAsync(string keyword)
        {
            // Trimming makes whitespace-only input count as empty.
            keyword = keyword.Trim();
            if (keyword == "")
            {
                _message.Text = "请输入关键字";
                return;
            }
            // The match ignores case, so "EP456" gives group 1 "EP" and group 2 "456", while
            // "ss12a" fails and is searched as text.
            var match = Regex.Match(keyword, @"^(ss|ep)(\d+)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var type = match.Groups[1].Value.ToLower() == "ss" ? AnimeInfoType.Season : AnimeInfoType.Archvie;
                // A null cover makes the private overload fall back to season.Cover.
                ShowSeason(BiliBiliApi.GetSeasonInfo(type, long.Parse(match.Groups[2].Value)), null);
                return;
            }
            _results.Items.Clear();
            _results.Items.AddRange(await BiliBiliApi.AnimeSearchAsync(keyword));
            // Reports the count of the new result list.
            _message.Text = $"找到 {_results.Items.Count} 个结果";
        }

        public void ShowSeason(IAnimeInfo item)
        {
            // The item's own CoverUrl is preferred over the season's cover.
            if (item != null) ShowSeason(BiliBiliApi.GetSeasonInfo(item), item.CoverUrl);
        }

        private void ShowSeason(SeasonInfo season, string coverUrl)
        {
            Season = season;
            // Clears any earlier prompt or error.
            _message.Text = "";
            _details.Text = $"{season.Title}\n原名: {season.OriginalTitle}\n类型: {string.Join(" / ", season.Styles)}\n" +
                            $"{(season.Finished ? "已完结" : "连载中")}  {season.CurrentEpisode} / {season.EpisodeCount} 话\n{season.Evaluate}";
            // LoadAsync fetches the image without blocking the UI thread.
            _cover.LoadAsync(coverUrl ?? season.Cover);
            _episodes.Items.Clear();
            _episodes.Items.AddRange(season.Episodes);
        }

        public async Task OfflineDownloadAsync(EpisodeInfo episode)
        {
            if (episode == null) return;
            // Parsing runs first; a non-null ErrorMessage is shown and nothing is queued.
            var account = MainForm.CurrentAccount;
            var parsed = await account.ParseOfflineTaskAsync(episode.Link);
            if (parsed.ErrorMessage != null)
            {
                _message.Text = parsed.ErrorMessage;
                return;
            }
            // The same config entry that SettingForm writes.
            var path = DefaultConfig.PluginConfigs["bili-offline-path"];
            // The folder is created only when the lookup returns null.
            if (await account.GetFileByPathAsync(path) == null) await account.CreateDirectoryAsync(path);
            _message.Text = await account.AddOfflineTaskAsync(parsed.TaskHash, path)
                ? $"{parsed.TaskName} 已添加到离线下载: {path}"
                : $"{parsed.TaskName} 添加离线下载失败";
        }
    }
}
