/*
 * Turns half-point card game JSON into a display label ending in 点. Read prefers a total supplied
 * with the player and only computes one from the cards when the hand is visible and complete.
 * DealerHistory checks the history entry and then its settlement, first for a label and then for a
 * dealer hand. As a last step it pulls a number out of the settlement's hand label. Format adds
 * the unit unless the text already contains it.
 */
using System.Text;using System.Text.Json;
namespace PelleNor.Models;
public static class TenhalfPoints
{
    public static string Format(string value) { value=value.Trim(); return value.Length==0 ? "" : value.Contains('点') ? value : $"{value} 点"; }
    public static string Read(JsonElement player, bool visibleFallback=true)
    {
        string label=JsonData.Text(player,"totalLabel",""); if(label.Length==0)label=JsonData.Text(player,"total",""); if(label.Length>0)return Format(label); if(!visibleFallback||JsonData.Flag(player,"handHidden",true))return "";
        // A cardCount that differs from the array length means a partial hand, so no total is
        // shown rather than a wrong one.
        JsonElement[] cards=JsonData.Array(player,"cardViews"); if(cards.Length==0)cards=JsonData.Array(player,"cards"); if(cards.Length==0||JsonData.Number(player,"cardCount",cards.Length)!=cards.Length)return "";
        // Ranks are counted doubled so the sum stays an integer: A=2, J/Q/K=1, 2–10 give n*2. For
        // example A, 5, K gives 2+10+1=13, then 6.5, shown as "6.5 点". A face-down card or an
        // unknown rank gives an empty result. The invariant culture keeps "." as the decimal mark.
        int points=0; foreach(JsonElement card in cards){ if(!JsonData.Flag(card,"faceUp",true))return ""; string rank=JsonData.Text(card,"rank","").ToUpperInvariant(); int value=rank=="A"?2:rank is "J" or "Q" or "K"?1:int.TryParse(rank,out int n)&&n>=2&&n<=10?n*2:-1; if(value<0)return ""; points+=value;} return Format(((decimal)points/2).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)); }
    public static string DealerHistory(JsonElement history)
    {
        string value=JsonData.Text(history,"dealerTotalLabel",JsonData.Text(history,"dealerTotal","")); if(value.Length==0) value=Read(JsonData.Get(history,"dealer")); JsonElement settlement=JsonData.Get(history,"settlement"); if(value.Length==0) value=JsonData.Text(settlement,"dealerTotalLabel",JsonData.Text(settlement,"dealerTotal","")); if(value.Length==0) value=Read(JsonData.Get(settlement,"dealer"));
        // Takes the number before 点, so "… 5.5 点" yields "5.5". A label with no such number is
        // returned as it is, without Format.
        if(value.Length==0) { string displayed=JsonData.Text(settlement,"dealerHandLabel",""); var match=System.Text.RegularExpressions.Regex.Match(displayed,@"(\d+(?:\.\d+)?)\s*点"); if(match.Success) value=match.Groups[1].Value; else if(displayed.Length>0) return displayed;}
        return Format(value);
    }
}
