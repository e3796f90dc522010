/*
 * Calls the Bilibili app API for the daily timeline, one season's details and a paged anime
 * search. Every request URL comes from Sign, which merges the caller's anonymous-object parameters
 * with fixed client fields and a timestamp, then appends an MD5 signature. The JSON reply is
 * mapped onto the entity classes with Json.NET.
 */
using AcceleriderLite.Anime.Models.Entities;
using AcceleriderLite.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace AcceleriderLite.Anime.Models
{
    public static class BiliBiliApi
    {
        private const string appSecret = "YOUR_APP_SECRET";
        private const string appKey = "YOUR_APP_KEY";

        /// <summary>
        /// 获取每日更新信息
        /// </summary>
        public static async Task<DayInfo[]> GetTimelineAsync(bool nightMode = true)
        {
            using (var client = HttpClientExtensions.CreateClient())
            {
                // nightMode only switches the after parameter between 1 and 0. If a reply has no
                // result.data, SelectToken returns null and the ToObject call fails.
                var result = await client.GetStringAsync(Sign("https://api.bilibili.com/pgc/app/timeline", new { type = 1, after = (nightMode ? 1 : 0) }));
                return JToken.Parse(result).SelectToken("result.data")
                    .ToObject<DayInfo[]>();
            }
        }
        /// <summary>
        /// 获取季的信息（番剧，放送）
        /// </summary>
        public static SeasonInfo GetSeasonInfo(IAnimeInfo info)
        {
            return GetSeasonInfo(info.InfoType, info.Id);
        }
        /// <summary>
        /// 获取季的信息（番剧，放送）
        /// </summary>
        public static SeasonInfo GetSeasonInfo(AnimeInfoType type, long id)
        {
            using (var client = HttpClientExtensions.CreateClient())
            {
                object param = new { season_id = id };
                // For Archvie the id is sent as ep_id with season_id 0, so the lookup goes by
                // episode. Every other type sends the id as season_id.
                if (type == AnimeInfoType.Archvie)
                {
                    param = new { ep_id = id, season_id = 0 };
                }
                // Blocks the calling thread until the reply arrives, unlike the other two request
                // methods.
                var result = client.GetStringAsync(Sign("https://api.bilibili.com/pgc/view/app/season", param)).GetAwaiter().GetResult();
                return JToken.Parse(result)
                       .SelectToken("result")
                       .ToObject<SeasonInfo>();
            }
        }
        /// <summary>
        /// 动漫搜索
        /// </summary>
        public static async Task<SearchItem[]> AnimeSearchAsync(string keyword)
        {
            var currentPage = 1;
            var result = new List<SearchItem>();
            using (var client = HttpClientExtensions.CreateClient())
            {
                // Asks for 20 results per page, starting at page 1, and stops at the first reply
                // without data.items. The pages are appended in the order they were fetched.
                while (true)
                {
                    var json = JToken.Parse(await client.GetStringAsync(
                        Sign("https://app.bilibili.com/x/v2/search/type", new { keyword = keyword, page = currentPage, pagesize = 20, type = 7 })));
                    if (json.SelectToken("data.items") == null)
                        break;
                    currentPage++;
                    result.AddRange(json.SelectToken("data.items")
                        .ToObject<SearchItem[]>());
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// B站API参数签名
        /// </summary>
        public static string Sign(string url, object requestParams)
        {
            // Reads each field of the parameter object by reflection and keeps only the text
            // between the angle brackets of its name, so a field named '<page>x' gives the key
            // 'page'. A name without brackets is kept whole. A parameter whose key matches one of
            // the fixed keys added below makes Add throw.
            var objDict = requestParams.GetType().GetRuntimeFields().ToDictionary(key => key.Name.Split('<').Last().Split('>').First(), value => value.GetValue(requestParams));
            objDict.Add("appkey", appKey);
            objDict.Add("actionKey", "appkey");
            objDict.Add("device", "android");
            objDict.Add("platform", "android");
            objDict.Add("build", 5410000);
            objDict.Add("ts", DateTime.Now.ToTimestamp());

            // Keys are sorted so the signed string has a fixed order; values are URL-encoded, and
            // the same text is both signed and sent.
            var requestString = string.Join("&", objDict.OrderBy(v => v.Key).Select(v => v.Key + "=" + Uri.EscapeDataString(v.Value.ToString())));

            // For GetTimelineAsync the sorted string starts 'actionKey=appkey&after=1&appkey=…'
            // and ends '&type=1'. The secret is appended only for hashing and is never part of the
            // returned URL.
            var sign = (requestString + appSecret).ToMd5();
            return url + "?" + requestString + "&sign=" + sign;
        }
    }
}
