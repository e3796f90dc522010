/*
 * Checks request signing. The parameters and fixed client fields are sorted by key, and the MD5 of
 * that query with the secret appended is added as sign.
 */
using System.Linq;
using AcceleriderLite.Anime.Models;
using AcceleriderLite.Extensions;
using Xunit;

public class SignTests
{
    [Fact]
    public void SignSortsTheQueryAndSignsItWithTheSecret()
    {
        var url = BiliBiliApi.Sign("https://api.bilibili.com/x", new { season_id = 5, after = 1 });
        var query = url.Substring("https://api.bilibili.com/x?".Length);
        // Everything before the last "&sign=" is the part that gets signed.
        var signed = query.Substring(0, query.LastIndexOf("&sign="));
        var keys = signed.Split('&').Select(p => p.Split('=')[0]).ToArray();
        Assert.Equal(new[] { "actionKey", "after", "appkey", "build", "device", "platform", "season_id", "ts" }, keys);
        Assert.Contains("season_id=5", signed);
        Assert.EndsWith("&sign=" + (signed + "YOUR_APP_SECRET").ToMd5(), url);
    }
}
