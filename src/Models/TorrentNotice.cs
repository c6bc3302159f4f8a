/*
 * Parses a torrent notification row into an immutable record and rejects rows without a positive
 * id or a title. Properties derive display text: a metadata line, the discovery time and a
 * promotion countdown measured against a caller-supplied clock. IsPublicPoster limits poster
 * addresses to a few HTTPS hosts.
 */
using System.Text;
using System.Text.Json;
namespace PelleNor.Models;
public sealed record TorrentNotice(
    string EventId, string Site, long TorrentId, int PinnedLevel,
    string Title, string Description, string Category, string Quality, string SizeText,
    string PublishedText, string PosterUrl, string DetailUrl,
    string PromotionText, string PromotionType,
    long PromotionEndsAtMs, long PromotionCheckedAtMs,
    long Revision)
{
    public bool IsValid=>TorrentId>0&&!string.IsNullOrWhiteSpace(Title);
    public string SiteDetailUrl=>$"https://obvirel.me/details.php?id={TorrentId}&hit=1";
    public string Metadata=>string.Join(" · ",new[]{Category,Quality,SizeText}.Where(s=>!string.IsNullOrWhiteSpace(s)));
    public string DiscoveryText=>string.IsNullOrWhiteSpace(PublishedText)?"":"发现时："+PublishedText;
    public string PromotionAt(long nowMs)
    {
        if(PromotionEndsAtMs<=0)return string.IsNullOrWhiteSpace(PromotionText)?"":$"发现时促销：{PromotionText}（以站点为准）";
        if(nowMs>=PromotionEndsAtMs)return"发现时的促销已到期，以站点为准";
        // Negative nowMs is clamped to 0. A promotion ending 3,725,000 ms from now gives 3725 s,
        // shown as "1时2分5秒".
        var seconds=(PromotionEndsAtMs-Math.Max(0,nowMs))/1000;
        // "free" is shown as 免费; otherwise the text before the first '|' is used.
        string kind=PromotionType=="free"?"免费":string.IsNullOrWhiteSpace(PromotionText)?"促销":PromotionText.Split('|')[0].Trim();
        return $"{kind} · 剩余 {seconds/3600}时{seconds%3600/60}分{seconds%60}秒（以站点为准）";
    }
    public static bool IsPublicPoster(string address)
    {
        // Rejects relative addresses, any scheme but https, embedded credentials and any explicit
        // non-default port.
        if(!Uri.TryCreate(address,UriKind.Absolute,out var url)||url.Scheme!="https"||url.UserInfo.Length>0||!url.IsDefaultPort)return false;
        string host=url.IdnHost.ToLowerInvariant();
        // The lowercased IDN host must equal a listed host or end in ".doubanio.com". The leading
        // dot stops names that merely end in the same letters from matching.
        return host=="img.obvirel.me"||host=="image.tmdb.org"||host=="doubanio.com"||host.EndsWith(".doubanio.com",StringComparison.Ordinal);
    }
    public static TorrentNotice? Parse(JsonElement row)
    {
        // S and N give "" or 0 for missing or wrong-typed fields, so one bad field never throws.
        string S(string key)=>row.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()??"":"";
        long N(string key)=>row.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt64(out var n)?n:0;
        try
        {
            if(row.ValueKind!=JsonValueKind.Object)return null;
            // pinnedLevel is clamped to 0–99 before the int cast.
            var notice=new TorrentNotice(S("eventId"),S("site"),N("torrentId"),(int)Math.Clamp(N("pinnedLevel"),0,99),S("title"),S("description"),
                S("category"),S("quality"),S("sizeText"),S("publishedText"),S("posterUrl"),S("detailUrl"),
                S("promotionText"),S("promotionType"),N("promotionEndsAtMs"),N("promotionCheckedAtMs"),N("revision"));
            return notice.IsValid?notice:null;
        }
        catch(Exception ex) when(ex is JsonException or InvalidOperationException or FormatException){return null;}
    }
}
