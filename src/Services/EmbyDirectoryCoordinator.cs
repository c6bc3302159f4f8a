/*
 * Decides when the local catalogue needs a refresh check, records failures and manual retries, and
 * publishes install progress to subscribers. Check state is read once in the constructor and kept
 * in a JSON file beside the database, and Save rewrites it after each deferred failure. Batches
 * groups catalogue items into downloads limited by count and byte size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed record DirectoryInstallationProgress(string Phase, int Done = 0, int Total = 0, bool Initial = false, bool Complete = false, bool Failed = false);

public sealed class EmbyDirectoryCoordinator
{
    private readonly EmbyDirectoryDatabase _database;
    private readonly SemaphoreSlim _gate=new(1);
    private HybridSyncCheckpoint _checkpoint=new((DateTimeOffset?)null,false,0,(DateTimeOffset?)null);
    /// <summary>
    /// Starts true so a check is forced until a stored state with a matching Version is loaded.
    /// </summary>
    private bool _pending=true;
    private string _summaryVersion="";
    public event Action<DirectoryInstallationProgress>? ProgressChanged;
    public DirectoryInstallationProgress? Progress{get;private set;}
    public long PayloadBytes{get;private set;}
    public int PayloadRequests{get;private set;}
    public string Version=>_database.Version;
    public string LastError{get;private set;}="";
    public EmbyDirectoryManifest? Manifest{get;private set;}
    public EmbyDirectoryDatabase Database=>_database;
    private string StatePath=>_database.DatabasePath+".checks.json";
    private sealed record State(string Version,string SummaryVersion,HybridSyncCheckpoint Checkpoint);
    /// <summary>
    /// A missing, unreadable or malformed state file is ignored, leaving the defaults and a pending
    /// check.
    /// </summary>
    public EmbyDirectoryCoordinator(EmbyDirectoryDatabase database){_database=database;try{var state=JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath));if(state is not null&&state.Version==Version){_checkpoint=state.Checkpoint;_summaryVersion=state.SummaryVersion;_pending=false;}}catch(Exception error) when(error is IOException or JsonException or UnauthorizedAccessException){}}
    /// <summary>
    /// Writes to a uniquely named temp file and then moves it over the old one, so the state file
    /// is replaced whole; any leftover temp file is removed in finally.
    /// </summary>
    private void Save(){string temp=StatePath+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temp,JsonSerializer.Serialize(new State(Version,_summaryVersion,_checkpoint)));File.Move(temp,StatePath,true);}catch(Exception error) when(error is IOException or UnauthorizedAccessException){}finally{try{if(File.Exists(temp))File.Delete(temp);}catch(IOException){}}}
    private void Publish(string phase,int done,int total,bool initial,bool complete=false,bool failed=false){Progress=new(phase,done,total,initial,complete,failed);ProgressChanged?.Invoke(Progress);}
    /// <summary>
    /// An empty summaryVersion never forces a check by itself; a non-empty one that differs from
    /// the stored value does.
    /// </summary>
    public bool Due(bool entry,string summaryVersion="")=>_checkpoint.Due(DateTimeOffset.UtcNow,false,true,_pending||(summaryVersion.Length>0&&summaryVersion!=_summaryVersion));
    public void DeferFailure(){_pending=true;_checkpoint=_checkpoint.Failed(DateTimeOffset.UtcNow);Save();}
    public void ReportUnavailable(){Publish("目录服务暂不可用，请重试；本地数据保留",Progress?.Done??0,Progress?.Total??0,Version.Length==0,false,true);}
    /// <summary>
    /// Not saved, so the cleared retry delay lasts only for this run.
    /// </summary>
    public void RetryNow(){_checkpoint=_checkpoint with{RetryAfter=null};_pending=true;}

    /// <summary>
    /// Decoded base64 size is length/4*3 minus padding; an 8-character payload ending "==" gives
    /// 6-2=4 bytes.
    /// </summary>
    private static long PayloadLength(JsonElement part){string s=JsonData.Text(part,"payload");return s.Length/4L*3L-(s.EndsWith("==")?2:s.EndsWith("=")?1:0);}
    /// <summary>
    /// Ids are sorted, and a batch closes at 4 items or when the next item would push it past 3
    /// MiB. An oversized item still forms its own batch, so 2 MiB and 2 MiB items become two
    /// batches.
    /// </summary>
    private static IEnumerable<string[]> Batches(IEnumerable<string> ids,Dictionary<string,EmbyDirectoryWork> works)
    {var current=new List<string>();long bytes=0;foreach(string id in ids.Order()){if(current.Count>0&&(current.Count==4||bytes+works[id].Bytes>3145728)){yield return current.ToArray();current.Clear();bytes=0;}current.Add(id);bytes+=works[id].Bytes;}if(current.Count>0)yield return current.ToArray();}
}
