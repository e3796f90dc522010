/*
 * Json.NET models for the season detail reply. The nested publish and styles objects are kept as
 * raw JTokens and read on demand by the boolean and string-array properties.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AcceleriderLite.Anime.Models.Entities
{
    public class SeasonInfo
    {
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("origin_name")]
        public string OriginalTitle { get; set; }
        [JsonProperty("total")]
        public int EpisodeCount { get; set; }
        /// <summary>
        /// Counts the episodes listed in the reply, which can differ from the announced total in
        /// EpisodeCount.
        /// </summary>
        [JsonIgnore]
        public int CurrentEpisode => Episodes.Length;
        [JsonProperty("evaluate")]
        public string Evaluate { get; set; }
        [JsonProperty("cover")]
        public string Cover { get; set; }
        [JsonProperty("link")]
        public string DetailPage { get; set; }
        [JsonProperty("publish")]
        private JToken _publish;
        /// <summary>
        /// Both flags are false when publish is missing, and true only when their field equals 1.
        /// </summary>
        [JsonIgnore]
        public bool Finished => _publish?["is_finish"].ToObject<int>() == 1;
        [JsonIgnore]
        public bool Started => _publish?["is_started"].ToObject<int>() == 1;
        [JsonProperty("styles")]
        private JToken _styles;
        [JsonProperty("episodes")]
        public EpisodeInfo[] Episodes { get; set; }
        /// <summary>
        /// Takes the name of each element in the styles array, in array order.
        /// </summary>
        [JsonIgnore]
        public string[] Styles => _styles.Select(v => v["name"].ToString())
                        .ToArray();
    }

    public class EpisodeInfo
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("long_title")]
        private string _longTitle;
        [JsonProperty("title")]
        private string _title;
        /// <summary>
        /// Uses long_title whenever it is not null, so an empty long_title still wins over title.
        /// </summary>
        [JsonIgnore]
        public string Title => _longTitle ?? _title;
        [JsonProperty("link")]
        public string Link { get; set; }

    }
}
