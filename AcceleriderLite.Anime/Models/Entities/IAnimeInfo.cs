/*
 * Shared shape of timeline and search items: an id with its AnimeInfoType, a title and a cover
 * URL.
 */
namespace AcceleriderLite.Anime.Models.Entities
{
    public interface IAnimeInfo
    {
        long Id { get; }
        AnimeInfoType InfoType { get; }
        string AnimeTitle { get; }
        string CoverUrl { get; }
    }

    public enum AnimeInfoType
    {
        Season,
        Archvie
    }
}
