/*
 * Tests the anime form against the stub server: the weekly timeline tree, keyword search across
 * result pages, opening a season from an episode or a search item, and offline download into the
 * folder saved in the settings form.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AcceleriderLite.Anime.Forms;
using AcceleriderLite.Anime.Models;
using AcceleriderLite.Anime.Models.Entities;
using AcceleriderLite.Models.Config;
using AcceleriderLite.Models.SixPan;
using Xunit;

/// <summary>
/// Joins the "server" collection, so xUnit runs these tests one after another against one
/// StubServer and the same static config.
/// </summary>
[Collection("server")]
public class AnimeTests
{
    private readonly StubServer _server;

    public AnimeTests(StubServer server) => _server = server;

    [Fact]
    public async Task TheTimelineShowsAWeekWithTodayAndUnpublishedEpisodes()
    {
        var form = new AnimeForm();
        await form.LoadTimelineAsync();
        var nodes = form.TimelineNodes.Cast<TreeNode>().ToList();
        // The timeline has seven day nodes, and exactly one of them carries the today suffix.
        // Episode children carry a DayEpisode tag, so unpublished ones are identified by the
        // Published flag and not only by their text.
        Assert.Equal(7, nodes.Count);
        Assert.Single(nodes, n => n.Text.EndsWith("(今天)"));
        var episodes = nodes.SelectMany(n => n.Nodes.Cast<TreeNode>()).ToList();
        Assert.Contains(episodes, n => n.Text.EndsWith("[已更新]"));
        Assert.Contains(episodes, n => ((DayEpisode)n.Tag).Published == false && n.Text.EndsWith(" 更新]"));
    }

    [Fact]
    public async Task SearchReadsEveryPage()
    {
        var form = new AnimeForm();
        await form.SearchAsync("测试");
        var items = form.Results.Cast<SearchItem>().ToList();
        // The test name ties this count of 24 to reading every page of the stub's results, not
        // just the first.
        Assert.Equal(24, items.Count);
        Assert.All(items, v => Assert.StartsWith("http://", v.CoverUrl));
        // A keyword containing '&' must reach the server intact, so exactly one result comes back
        // and its title equals the keyword.
        await form.SearchAsync("测试&魔法");
        Assert.Equal("测试&魔法", form.Results.Cast<SearchItem>().Single().AnimeTitle);
        // A keyword of only whitespace counts as empty and produces the prompt message.
        await form.SearchAsync(" ");
        Assert.Equal("请输入关键字", form.Message);
    }

    [Fact]
    public async Task AnEpisodeIndexOpensItsSeasonDetails()
    {
        var form = new AnimeForm();
        await form.SearchAsync("ep3001");
        Assert.Equal("测试剧场版", form.Season.Title);
        Assert.Contains("已完结", form.Details);
        Assert.Equal("正片", form.Season.Episodes.Single().Title);
        // .Result blocks on the search. ShowSeason takes a search item, and its details text shows
        // the status and the episode count.
        form.ShowSeason(BiliBiliApi.AnimeSearchAsync("星空测试队").Result[0]);
        Assert.Contains("连载中  3 / 12 话", form.Details);
        Assert.Equal(new[] { "科幻", "冒险" }, form.Season.Styles);
    }

    [Fact]
    public async Task AnEpisodeIsAddedOfflineIntoTheConfiguredFolder()
    {
        // SavePath overwrites the folder set on the previous line, so the message must name the
        // saved folder.
        DefaultConfig.PluginConfigs["bili-offline-path"] = "/B站";
        new SettingForm().SavePath("/番剧/测试");
        var form = new AnimeForm();
        await form.SearchAsync("ss101");
        await form.OfflineDownloadAsync(form.Season.Episodes[1]);
        Assert.Contains("/番剧/测试", form.Message);
        // Offline tasks finish on the server in their own time, so the test polls the first task's
        // status before it counts the files in the folder.
        StubServer.WaitFor(() => _server.Account.GetOfflineTaskListAsync().Result[0].Status == SixOfflineTaskStatus.Completed);
        Assert.Single(await _server.Account.GetFileListByPathAsync("/番剧/测试"));
    }
}
