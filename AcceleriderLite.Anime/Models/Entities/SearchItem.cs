/*
 * Maps one anime search hit to IAnimeInfo, with season_id as its Id.
 */
using Newtonsoft.Json;

namespace AcceleriderLite.Anime.Models.Entities
{
    public class SearchItem : IAnimeInfo
    {
        [JsonProperty("season_id")]
        public long Id { get; set; }
        [JsonProperty("title")]
        public string AnimeTitle { get; set; }
        [JsonProperty("cover")]
        private string _cover;
        [JsonIgnore]
        public AnimeInfoType InfoType => AnimeInfoType.Season;
        [JsonIgnore]
        public string CoverUrl => _cover.StartsWith("http") ? _cover : "http://" + _cover;
    }
}
