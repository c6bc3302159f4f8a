/*
 * Persists one item list per session scope as a JSON file. Reads return an empty array on any
 * failure or when the file exceeds 64 MiB. Writes go through a single gate.
 */
using System.IO;
using System.Text.Json;
using Models=PelleNor.Models;
namespace PelleNor.Services;
public static class EmbyLocalDirectory
{
 static readonly SemaphoreSlim Gate=new(1);
 static string PathFor(Models.EmbySession session)=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObviRel","direct-directory-v2",EmbyDerivedCache.Scope(session)+".json");
 public static async Task<Models.EmbyItem[]> ReadAsync(Models.EmbySession session)
 {try{var path=PathFor(session);return File.Exists(path)&&new FileInfo(path).Length<=64*1024*1024?JsonSerializer.Deserialize<Models.EmbyItem[]>(await File.ReadAllTextAsync(path))??Array.Empty<Models.EmbyItem>():Array.Empty<Models.EmbyItem>();}catch{return Array.Empty<Models.EmbyItem>();}}
 /// <summary>
 /// Output over 32M characters is skipped. Writing to a temp file and then moving it means readers
 /// see either the old file or the complete new one.
 /// </summary>
 public static async Task SaveAsync(Models.EmbySession session,IReadOnlyList<Models.EmbyItem> values){await Gate.WaitAsync();try{var json=await Task.Run(()=>JsonSerializer.Serialize(values));if(json.Length>32*1024*1024)return;var path=PathFor(session);Directory.CreateDirectory(Path.GetDirectoryName(path)!);await File.WriteAllTextAsync(path+".tmp",json);File.Move(path+".tmp",path,true);}catch(IOException){}catch(UnauthorizedAccessException){}finally{Gate.Release();}}
}
