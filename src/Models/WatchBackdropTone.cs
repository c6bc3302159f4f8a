/*
 * Picks a dark background colour from a BGRA pixel buffer. It groups opaque, mid-brightness pixels
 * into coarse colour buckets and averages the heaviest bucket. That average goes through HSV with
 * saturation and brightness capped, then back to RGB.
 */
namespace PelleNor.Models;
public static class WatchBackdropTone
{
    public static (byte R,byte G,byte B) Extract(ReadOnlySpan<byte> bgra,int width,int height)
    {
        var buckets=new Dictionary<int,(double R,double G,double B,double Weight)>();
        // The loop stops at the end of the buffer. Each channel is divided by 48 to form the
        // bucket key. A pixel's weight grows from 1 on the top row toward 2 on the bottom row.
        for(int i=0;i<width*height&&i*4+3<bgra.Length;i++)
        {int p=i*4;byte alpha=bgra[p+3];if(alpha<=200)continue;double b=bgra[p]/255.0,g=bgra[p+1]/255.0,r=bgra[p+2]/255.0,lum=.2126*r+.7152*g+.0722*b;if(lum<=.035||lum>=.92)continue;int key=(bgra[p+2]/48)*64+(bgra[p+1]/48)*8+(bgra[p]/48);double weight=1+(double)(i/width)/height;var old=buckets.GetValueOrDefault(key);buckets[key]=(old.R+r*weight,old.G+g*weight,old.B+b*weight,old.Weight+weight);}
        // An image with no usable pixels gets a fixed colour. Value is held between 0.10 and 0.18,
        // so a bucket max of 0.5 gives v=0.13. Saturation is at most 0.62.
        if(buckets.Count==0)return(7,17,29);var bucket=buckets.Values.MaxBy(v=>v.Weight);double R=bucket.R/bucket.Weight,G=bucket.G/bucket.Weight,B=bucket.B/bucket.Weight,max=Math.Max(R,Math.Max(G,B)),min=Math.Min(R,Math.Min(G,B)),delta=max-min,hue=delta==0?0:max==R?((G-B)/delta+6)%6:max==G?(B-R)/delta+2:(R-G)/delta+4;double s=Math.Min(.62,(max==0?0:delta/max)*.82),v=Math.Min(.18,Math.Max(.1,max*.26));double c=v*s,x=c*(1-Math.Abs(hue%2-1)),m=v-c;var rgb=hue<1?(c,x,0.0):hue<2?(x,c,0.0):hue<3?(0.0,c,x):hue<4?(0.0,x,c):hue<5?(x,0.0,c):(c,0.0,x);return((byte)Math.Round((rgb.Item1+m)*255),(byte)Math.Round((rgb.Item2+m)*255),(byte)Math.Round((rgb.Item3+m)*255));
    }
}
