/*
 * Turns the site's listing and detail pages into model records, using SiteHtml for all matching.
 * List walks every table row and locates a detail link. It then reads category, size, peer counts,
 * date and promotion, either from fixed columns or by searching the row's text. Detail reads the
 * title, labelled fields, description and poster from one detail page. Values that are absent
 * become empty strings, zero or a fallback label.
 */
using System.Net;
using System.Text.RegularExpressions;
using PelleNor.Models;
namespace PelleNor.Services;
public static class SiteResourceParser
{
    private static readonly Uri Base=new("https://obvirel.me/");
    private const string DetailLink=@"<a\b[^>]*href\s*=\s*[""']([^""']*details\.php\?[^""']*\bid=(\d+)[^""']*)[""'][^>]*>(.*?)</a>";
    private const string CategoryLink=@"<a\b[^>]*href\s*=\s*[""']([^""']*(?:\?|&)cat=(\d+)[^""']*)[""'][^>]*>(.*?)</a>";
    private const string SizePattern=@"\b(\d+(?:\.\d+)?\s*(?:Ki?B|Mi?B|Gi?B|Ti?B|Pi?B))\b";
    private const string DatePattern=@"\b(20\d{2}[-/]\d{1,2}[-/]\d{1,2}(?:\s+\d{1,2}:\d{2}(?::\d{2})?)?)\b";
    public static SitePage List(string html,int page)
    {
        // Categories come from any link carrying a cat= value. Ids that are unparsable or zero,
        // and empty labels, are dropped, and the first link for each id wins.
        var categories=SiteHtml.Matches(CategoryLink,html).Select(match=>new SiteCategory(int.TryParse(match.Groups[2].Value,out int value)?value:0,LinkLabel(match.Groups[3].Value))).Where(value=>value.Id>0&&value.Name.Length>0).DistinctBy(value=>value.Id).ToArray();
        var torrents=new List<PelleNor.Models.SiteTorrent>();
        var identifiers=new HashSet<long>();
        foreach(string row in SiteHtml.Elements(html,"tr"))
        {
            var cells=SiteHtml.Cells(row);
            int anchor=cells.FindIndex(cell=>SiteHtml.Matches(DetailLink,cell).Length>0);if(anchor<0||cells.Count<2)continue;
            // The wide layout is a row whose detail link sits in the second of at least nine
            // cells. It is read by fixed columns: 0 category, 3 date, 4 size, and 5 to 7 seeders,
            // leechers and completed. Any other row needs at least four cells and is searched as a
            // whole.
            bool wide=anchor==1&&cells.Count>=9;if(!wide&&cells.Count<4)continue;
            var link=SiteHtml.Matches(DetailLink,cells[anchor]).First();
            // Elements also returns nested rows, so an outer row and an inner one can carry the
            // same link. The id set keeps only the first in document order.
            if(!long.TryParse(link.Groups[2].Value,out long id)||!identifiers.Add(id))continue;
            string category=wide?cells[0]:cells.FirstOrDefault(cell=>SiteHtml.Matches(CategoryLink,cell).Length>0)??"";
            int.TryParse(SiteHtml.Matches(CategoryLink,category).FirstOrDefault()?.Groups[2].Value,out int cat);
            string metadata=wide?cells[3]:row;
            // A date in the first title attribute of the metadata wins over one in its visible
            // text.
            string date=SiteHtml.First(DatePattern,SiteHtml.Attribute(metadata,"title"));if(date.Length==0)date=SiteHtml.First(DatePattern,metadata);
            string after=cells[anchor][(Math.Min(cells[anchor].IndexOf("</a>",StringComparison.OrdinalIgnoreCase)+4,cells[anchor].Length))..];
            // Takes the first span after the link whose attributes lack optiontag, with everything
            // from a bracketed 优惠剩余时间 onward removed.
            string promotion=SiteHtml.Matches(@"<span\b([^>]*)>(.*?)</span>",after).Where(value=>!value.Groups[1].Value.Contains("optiontag",StringComparison.OrdinalIgnoreCase)).Select(value=>Regex.Replace(SiteHtml.Plain(value.Groups[2].Value),@"\s*\[\s*优惠剩余时间.*$","")).FirstOrDefault()??"";
            // In the narrow layout, size and counts come from the whole row's text. For example,
            // "做种: 12 下载: 3" gives 12 and 3, and a missing 完成 label gives 0.
            torrents.Add(new(id,SiteHtml.Plain(link.Groups[3].Value),promotion,LinkLabel(category),cat,wide?SiteHtml.Plain(cells[4]):SiteHtml.First(SizePattern,row),wide?Count(cells[5]):Labeled(row,"做种|seed"),wide?Count(cells[6]):Labeled(row,"下载|leech"),wide?Count(cells[7]):Labeled(row,"完成|completed"),date,Promotion(wide?cells[anchor]:row),new Uri(Base,WebUtility.HtmlDecode(link.Groups[1].Value)).AbsoluteUri,""));
        }
        bool hasNext=SiteHtml.Matches(@"<a\b[^>]*href\s*=\s*[""'][^""']*[""'][^>]*>(.*?)</a>",html).Any(match=>SiteHtml.Plain(match.Groups[1].Value).Contains("下一页"));
        return new(torrents,categories,page,hasNext);
    }
    private static readonly string[] Labels=new[]{"大小","类型","媒介","编码","音频编码","分辨率","制作组"};
    public static SiteDetail Detail(string html,long id)
    {
        string title=SiteHtml.Plain(SiteHtml.First(@"<h1\b[^>]*>(.*?)</h1>",html));
        if(title.Length==0)title=SiteHtml.Plain(SiteHtml.First(@"<h2\b[^>]*>(.*?)</h2>",html));
        if(title.Length==0)title=$"种子 #{id}";
        // Bracketed promotion tags such as [免费] or [50% …] are removed from the title, since
        // Promotion reports them separately.
        title=Regex.Replace(title,@"\s*\[(?:免费|free|优惠[^\]]*|2x[^\]]*|50%[^\]]*|30%[^\]]*)\]","",RegexOptions.IgnoreCase);
        // Each row with two or more cells becomes a plain-text label-to-value pair. A repeated
        // label keeps its first row.
        var fields=SiteHtml.Elements(html,"tr").Select(SiteHtml.Cells).Where(cells=>cells.Count>=2).GroupBy(cells=>SiteHtml.Plain(cells[0]),cells=>SiteHtml.Plain(cells[1])).ToDictionary(group=>group.Key,group=>group.First());
        string basic=fields.GetValueOrDefault("基本信息",SiteHtml.Plain(html));
        var metadata=new List<PelleNor.Models.SiteField>();foreach(string label in Labels)
        {
            // A value runs up to the next known label followed by a colon, or to the end. For
            // example, "大小：1.5 GB 类型：电影" gives 大小 the value "1.5 GB". The label must follow the
            // start, whitespace or a colon, so 编码 is not found inside 音频编码.
            string value=SiteHtml.First(@"(?:^|[\s：:])"+label+@"\s*[：:]\s*(.+?)(?=\s+(?:"+string.Join('|',Labels)+@")\s*[：:]|$)",basic);if(value.Length>0)metadata.Add(new(label,value.Trim()));
        }
        string descriptionHtml=SiteHtml.Elements(html,"div").FirstOrDefault(value=>Regex.IsMatch(value,@"^<div\b[^>]*\bid\s*=\s*[""']kdescr[""']",RegexOptions.IgnoreCase))??"";
        // When the kdescr div isn't balanced, up to 250,000 characters after its opening tag are
        // used instead.
        if(descriptionHtml.Length==0){var marker=SiteHtml.Matches(@"<div\b[^>]*\bid\s*=\s*[""']kdescr[""'][^>]*>",html).FirstOrDefault();if(marker!=null)descriptionHtml=html[(marker.Index+marker.Length)..Math.Min(html.Length,marker.Index+marker.Length+250000)];}
        // Picks the first image with a src or data-src address that isn't trans.gif. Images with
        // alt="image" come first, and the stable sort keeps page order otherwise. The address
        // resolves against the site root, and a non-HTTP result becomes empty.
        string poster=SiteHtml.Matches(@"<img\b[^>]*>",descriptionHtml).Select(match=>(Value:match.Value,Address:SiteHtml.Attribute(match.Value,"src") is {Length:>0} source?source:SiteHtml.Attribute(match.Value,"data-src"))).Where(value=>value.Address.Length>0&&!value.Address.Contains("trans.gif",StringComparison.OrdinalIgnoreCase)).OrderBy(value=>SiteHtml.Attribute(value.Value,"alt").Equals("image",StringComparison.OrdinalIgnoreCase)?0:1).Select(value=>Uri.TryCreate(Base,value.Address,out Uri? target)&&target.Scheme is "https" or "http"?target.AbsoluteUri:"").FirstOrDefault()??"";
        // The dbsummary element wins. Otherwise, text after a 剧情 heading is taken up to 影片参数 or
        // the end.
        string description=SiteHtml.Plain(SiteHtml.First(@"<dd\b[^>]*\bid\s*=\s*[""']dbsummary[""'][^>]*>(.*?)</dd>",html));if(description.Length==0)description=SiteHtml.First(@"(?:剧情介绍|剧情简介|剧\s*情)\s*[:：]?\s*(.+?)(?=\s*(?:【影片参数】|影片参数|$))",SiteHtml.Plain(descriptionHtml));
        // Detail pages supply no category id or peer counts, so these are 0. The category falls
        // back to 未分类, and the size falls back to the first size in the basic block.
        var torrent=new SiteTorrent(id,title,fields.GetValueOrDefault("副标题",""),metadata.FirstOrDefault(@field=>@field.Label=="类型")?.Value??"未分类",0,metadata.FirstOrDefault(@field=>@field.Label=="大小")?.Value??SiteHtml.First(SizePattern,basic),0,0,0,SiteHtml.First(DatePattern,html),Promotion(html),new Uri(Base,$"details.php?id={id}&hit=1").AbsoluteUri,poster);
        return new(torrent,description[..Math.Min(description.Length,1200)],metadata);
    }
    /// <summary>
    /// Joins each image's alt (or title) with the plain text, dropping blanks and repeats. For
    /// example, &lt;img alt="Movie"&gt;Movie yields just "Movie".
    /// </summary>
    private static string LinkLabel(string html)=>string.Join(" · ",SiteHtml.Matches(@"<img\b[^>]*>",html).Select(match=>SiteHtml.Attribute(match.Value,"alt") is {Length:>0} alt?alt:SiteHtml.Attribute(match.Value,"title")).Append(SiteHtml.Plain(html)).Where(value=>value.Length>0).Distinct());
    private static string Promotion(string html)
    {
        var tags=SiteHtml.Matches(@"<(?:img|span|font|b)\b[^>]*>",html);string attributes=string.Join(' ',tags.Select(m=>SiteHtml.Attribute(m.Value,"class")+" "+SiteHtml.Attribute(m.Value,"alt")+" "+SiteHtml.Attribute(m.Value,"title"))).ToLowerInvariant();
        // Link text is removed so that words in a torrent name cannot set flags.
        string text=SiteHtml.Plain(Regex.Replace(html,@"<a\b[^>]*>.*?</a>","",RegexOptions.IgnoreCase|RegexOptions.Singleline));
        string signal=attributes+" "+text;bool Has(string pattern)=>Regex.IsMatch(signal,pattern,RegexOptions.IgnoreCase);
        // Free needs a whole free token or pro_free in the attributes, or 免费 in the text. The
        // other flags match anywhere. Flags join in a fixed order, so title="free" with alt="2x"
        // gives "免费 · 2X".
        return string.Join(" · ",new[]{Regex.IsMatch(attributes,@"(?:^|[\s_\-])(?:free|free50|free2x)(?:$|[\s_\-])|pro_free")||text.Contains("免费")?"免费":"",Has(@"2x|twoup|two_up")?"2X":"",Has(@"50%|50pct|50percent|halfdown|half_down|free50|pro_50")?"50%":"",Has(@"30%|30pct|30percent")?"30%":"",Has("优惠")?"优惠":""}.Where(value=>value.Length>0));
    }
    /// <summary>
    /// Count reads the first digit run without its commas ("1,234" becomes 1234). It returns 0 when
    /// there is none or the value overflows int. Labeled takes the run right after one of the given
    /// labels and an optional colon.
    /// </summary>
    private static int Count(string cell)=>int.TryParse(SiteHtml.First(@"(\d[\d,]*)",SiteHtml.Plain(cell)).Replace(",",""),out int value)?value:0;private static int Labeled(string row,string labels)=>Count(SiteHtml.First(@"(?:"+labels+@")\s*[:：]?\s*(\d[\d,]*)",SiteHtml.Plain(row)));
}
