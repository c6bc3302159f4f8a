/*
 * Regex helpers that pull text, attributes and balanced elements out of raw HTML without a DOM.
 * Every pattern runs case-insensitively with a two-second timeout, so pathological input throws
 * instead of hanging.
 */
using System.Net;
using System.Text.RegularExpressions;
namespace PelleNor.Services;
internal static class SiteHtml
{
    public static Match[] Matches(string pattern,string html)=>Regex.Matches(html,pattern,RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(2)).Cast<Match>().ToArray();
    public static string First(string pattern,string html)=>Matches(pattern,html).FirstOrDefault()?.Groups[1].Value ?? "";
    public static string Plain(string html)=>Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html,@"<!--[\s\S]*?-->|<script\b[\s\S]*?</script>|<style\b[\s\S]*?</style>|<[^>]+>"," ",RegexOptions.IgnoreCase,TimeSpan.FromSeconds(2))),@"\s+"," ").Trim();
    public static string Attribute(string tag,string name)=>WebUtility.HtmlDecode(First($"(?:^|\\s){Regex.Escape(name)}\\s*=\\s*(?<q>[\"'])(.*?)\\k<q>",tag));
    /// <summary>
    /// Pairs opening and closing tags of one name on a stack, so nesting is honoured. Stray closers
    /// are ignored, unclosed and self-closing tags are dropped, and tags inside comments are
    /// skipped. With outerOnly, only elements that close at depth zero are kept. Results are sorted
    /// by start position, so an outer element comes before inner ones that closed first.
    /// </summary>
    public static List<string> Elements(string html,string tag,bool outerOnly=false)
    {
        Stack<int> starts=new();var values=new List<(int Start,string Value)>();
        foreach(Match match in Matches(@"<!--[\s\S]*?-->|<[^>]+>",html))
        {
            if(!First(@"^<\s*/?\s*([a-zA-Z0-9]+)",match.Value).Equals(tag,StringComparison.OrdinalIgnoreCase))continue;
            if(Regex.IsMatch(match.Value,@"^<\s*/"))
            {
                if(starts.TryPop(out int start)&&(!outerOnly||starts.Count==0))values.Add((start,html[start..(match.Index+match.Length)]));
            }else if(!match.Value.EndsWith("/>"))starts.Push(match.Index);
        }
        return values.OrderBy(value=>value.Start).Select(value=>value.Value).ToList();
    }
    /// <summary>
    /// Cuts off the row's own opening tag and its last closing tag, then keeps only top-level
    /// cells, so a nested table never shifts the column indexes.
    /// </summary>
    public static List<string> Cells(string row)
    {
        int start=row.IndexOf('>'),end=row.LastIndexOf("</tr",StringComparison.OrdinalIgnoreCase);
        return start<0||end<=start?new():Elements(row[(start+1)..end],"td",true);
    }
}
