/*
 * Json.NET models for the timeline reply: each DayInfo is one day with its episodes, and each
 * DayEpisode gives the IAnimeInfo view used to open its season. Flags that arrive as integers are
 * read into private fields and exposed as booleans.
 */
using Newtonsoft.Json;

namespace AcceleriderLite.Anime.Models.Entities
{
    public class DayInfo
    {
        [JsonProperty("date_ts")]
        public long Time { get; set; }
        [JsonProperty("day_of_week")]
        public int DayOfWeek { get; set; }
        /// <summary>
        /// Json.NET fills this private field because it carries JsonProperty. Today is true only
        /// when the value is 1.
        /// </summary>
        [JsonProperty("is_today")]
        private int _today;
        [JsonIgnore]
        public bool Today => _today == 1;
        [JsonProperty("episodes")]
        public DayEpisode[] Episodes { get; set; }
    }

    public class DayEpisode : IAnimeInfo
    {
        [JsonProperty("season_id")]
        public long Id { get; set; }
        [JsonProperty("pub_index")]
        public string IndexName { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("cover")]
        public string SeasonCoverUrl { get; set; }
        [JsonProperty("square_cover")]
        public string SquareCoverUrl { get; set; }
        [JsonProperty("pub_ts")]
        public long PublishTime { get; set; }
        [JsonProperty("published")]
        private int _published;
        [JsonProperty("episode_id")]
        public long EpisodeId { get; set; }
        [JsonProperty("url")]
        public string PlayUrl { get; set; }

        /// <summary>
        /// Id holds season_id, so Season is the matching type. AnimeTitle joins the parts as 'A: B'
        /// for Title A and IndexName B.
        /// </summary>
        [JsonIgnore]
        public AnimeInfoType InfoType => AnimeInfoType.Season;
        [JsonIgnore]
        public string AnimeTitle => Title + ": " + IndexName;
        [JsonIgnore]
        public string CoverUrl => SquareCoverUrl;
        [JsonIgnore]
        public bool Published => _published == 1;
    }
}
