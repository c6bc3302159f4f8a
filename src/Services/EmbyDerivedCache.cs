/*
 * Groups media item lists and caches the result under a hash of session scope, context and
 * normalized input. The cache lives in a bounded memory map and in JSON files on disk. Memory hits
 * skip the lock. Misses take the gate, check memory again, then try disk, and only after that
 * group, remember and write. Items returned from memory or disk are rebound to the calling
 * session.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Text.Json;
using Models=PelleNor.Models;
namespace PelleNor.Services;
public static class EmbyDerivedCache
{
 internal static string CanonicalUrl(string value)=>Uri.TryCreate(value,UriKind.Absolute,out var uri)?ArtworkIdentity.Canonical(uri):value;
 static readonly ConcurrentDictionary<string,Models.EmbyItem[]> Memory=new();
 static readonly Dictionary<string,long> Costs=[];
 static readonly Queue<string> Order=new();
 static readonly SemaphoreSlim Gate=new(1);
 static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObviRel","derived-works-v4");
 static long _memoryBytes;static DateTime _lastClean;
 public static string Scope(Models.EmbySession session)=>ArtworkIdentity.Hash(session.ServerUrl.TrimEnd('/')+"|"+session.UserId);
 public static async Task<Models.EmbyItem[]> GroupAsync(Models.EmbySession session,IReadOnlyList<Models.EmbyItem> values,string context,CancellationToken token=default)
 {var serialized=await Task.Run(()=>JsonSerializer.Serialize(values.Select(i=>Normalized(i,0))),token);
  // Artwork URLs are canonicalized before hashing, so lists that differ only in URL form share a
  // key.
  string key=ArtworkIdentity.Hash("schema4|"+Scope(session)+"|"+context+"|"+serialized);
  if(Memory.TryGetValue(key,out var hit))return await Task.Run(()=>hit.Select(i=>EmbyArtworkSession.Rebind(i,session)).ToArray(),token);
  await Gate.WaitAsync(token);try{
   // Another caller may have stored this key while this one waited at the gate.
   if(Memory.TryGetValue(key,out var concurrent))return await Task.Run(()=>concurrent.Select(i=>EmbyArtworkSession.Rebind(i,session)).ToArray(),token);
   string path=Path.Combine(Root,key+".json");
   // Corrupt or unreadable files fall through to regrouping. A disk hit is charged twice the file
   // length in bytes.
   try{if(File.Exists(path)&&JsonSerializer.Deserialize<Models.EmbyItem[]>(await File.ReadAllTextAsync(path,token))is{} cached){var result=cached.Select(i=>EmbyArtworkSession.Rebind(i,session)).ToArray();Remember(key,result,new FileInfo(path).Length*2L);return result;}}catch(JsonException){}catch(IOException){}
   var grouped=await Task.Run(()=>Models.EmbyGrouping.Group(values).ToArray(),token);
   Remember(key,grouped,serialized.Length*2L);
   try
   {
    Directory.CreateDirectory(Root);
    string temp=path+".tmp";
    await File.WriteAllTextAsync(temp,JsonSerializer.Serialize(grouped),token);
    File.Move(temp,path,true);
    // Cleanup runs at most hourly, and on the first write because _lastClean starts at default.
    // Files are summed newest first, and once the total passes 64 MiB that file and every older
    // one are deleted.
    if(DateTime.UtcNow-_lastClean>TimeSpan.FromHours(1))
    {
     _lastClean=DateTime.UtcNow;
     long size=0;
     foreach(var file in new DirectoryInfo(Root).GetFiles("*.json").OrderByDescending(f=>f.LastWriteTimeUtc))
     {
      size+=file.Length;
      if(size>64L*1024*1024)file.Delete();
     }
    }
   }catch(IOException){}catch(UnauthorizedAccessException){}
   return grouped;
  }finally{Gate.Release();}
 }
 /// <summary>
 /// RelatedVersions are normalized up to depth 8. Anything nested deeper is dropped from the copy
 /// used for the key.
 /// </summary>
 static Models.EmbyItem Normalized(Models.EmbyItem item,int depth=0)=>item with{DirectoryPosterUrl=CanonicalUrl(item.DirectoryPosterUrl),PosterUrl=CanonicalUrl(item.PosterUrl),BackdropUrl=CanonicalUrl(item.BackdropUrl),ParentBackdropUrl=CanonicalUrl(item.ParentBackdropUrl),ThumbUrl=CanonicalUrl(item.ThumbUrl),ParentThumbUrl=CanonicalUrl(item.ParentThumbUrl),RelatedVersions=depth<8?item.RelatedVersions.Select(i=>Normalized(i,depth+1)).ToArray():Array.Empty<Models.EmbyItem>()};
 static void Remember(string key,Models.EmbyItem[] items,long cost)
 {
  if(cost>128L*1024*1024)return;
  // Entries are evicted oldest-inserted first until fewer than 128 remain and the new cost fits in
  // 128 MiB. A single entry costing more than 128 MiB is never kept.
  while((Memory.Count>=128||_memoryBytes+cost>128L*1024*1024)&&Order.Count>0)
  {
   var old=Order.Dequeue();
   if(Memory.TryRemove(old,out _)){_memoryBytes-=Costs[old];Costs.Remove(old);}
  }
  Memory[key]=items;Costs[key]=cost;Order.Enqueue(key);_memoryBytes+=cost;
 }
}
