/*
 * Decides when the local catalogue needs a refresh check, records failures and manual retries, and
 * publishes install progress to subscribers. Check state is read once in the constructor and kept
 * in a JSON file beside the database, and Save rewrites it after each deferred failure. Batches
 * groups catalogue items into downloads limited by count and byte size. SyncAsync downloads,
 * checks and installs the directory database for a summary version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed record DirectoryInstallationProgress(string Phase, int Done = 0, int Total = 0, bool Initial = false, bool Complete = false, bool Failed = false);

public sealed class EmbyDirectoryCoordinator
{
    private readonly EmbyDirectoryDatabase _database;
    private readonly SemaphoreSlim _gate=new(1);
    private HybridSyncCheckpoint _checkpoint=new(null,false,0,null);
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
    public bool Due(bool entry,string summaryVersion="")=>_checkpoint.Due(DateTimeOffset.UtcNow,entry,true,_pending||(summaryVersion.Length>0&&summaryVersion!=_summaryVersion));
    public void DeferFailure(){_pending=true;_checkpoint=_checkpoint.Failed(DateTimeOffset.UtcNow);Save();}
    public void ReportUnavailable(){Publish("目录服务暂不可用，请重试；本地数据保留",Progress?.Done??0,Progress?.Total??0,Version.Length==0,false,true);}
    /// <summary>
    /// Not saved, so the cleared retry delay lasts only for this run.
    /// </summary>
    public void RetryNow(){_checkpoint=_checkpoint with{RetryAfter=null};_pending=true;}

    /// <summary>
    /// One directory check for the summary version, one at a time. It verifies the scope, reads the
    /// manifest ("manifest" phase) and, unless that manifest is already installed, downloads what
    /// the database lacks: a chunk none of whose works is stored comes whole ("chunk" phase, gzip of
    /// the works' bodies back to back in chunk order), the missing works of other chunks come in
    /// Batches ("works" phase, one part per work). Every body is checked against the manifest and
    /// staged, so a stopped sync resumes where it was. The scope is verified again before Activate.
    /// A 410 starts one fresh round from the manifest. Cancellation pauses and rethrows; any other
    /// failure is recorded (LastError, DeferFailure, a failed Progress) and the installed data stays.
    /// </summary>
    public async Task SyncAsync(string version,Func<string,string,string,string[],CancellationToken,Task<JsonElement>> fetch,Func<CancellationToken,Task> verify,CancellationToken token)
    {
        await _gate.WaitAsync(token);
        var initial=Version.Length==0;int done=0,total=0;
        try
        {
            for(int restart=0;;restart++)
            {
                try
                {
                    Publish("正在核验目录权限",done,total,initial);
                    await verify(token);
                    var raw=await fetch("manifest",version,"",[],token);
                    // The manifest names its server and roots; reads later serve it only under a
                    // scope that permits both, and its items must be among allowedParentIDs.
                    var roots=JsonData.Array(raw,"rootIDs").Select(r=>r.ValueKind==JsonValueKind.String?r.GetString()??"":"").ToArray();
                    if(roots.Length==0||roots.Any(string.IsNullOrEmpty)||roots.Distinct(StringComparer.Ordinal).Count()!=roots.Length)throw new InvalidDataException("目录清单根库无效");
                    var scope=new EmbyHybridScope(JsonData.Text(raw,"serverKey"),roots,true);
                    var parents=JsonData.Array(raw,"allowedParentIDs").Where(p=>p.ValueKind==JsonValueKind.String).Select(p=>p.GetString()!);
                    var manifest=await Task.Run(()=>EmbyDirectoryManifestReader.Parse(raw,scope,parents),token);
                    Manifest=manifest;total=manifest.Works.Length;
                    if(!await Task.Run(()=>_database.IsCurrent(manifest.Version,scope),token))
                    {
                        var works=manifest.Works.ToDictionary(w=>w.Id);
                        var stored=await Task.Run(()=>_database.Existing(manifest.Works.Select(w=>w.Digest)),token);
                        var missing=manifest.Works.Where(w=>!stored.Contains(w.Digest)).Select(w=>w.Id).ToHashSet();
                        done=total-missing.Count;
                        Publish("下载、解压并校验",done,total,initial);
                        var partial=new List<string>();
                        foreach(var chunk in manifest.Chunks.Where(c=>c.WorkIds.Any(missing.Contains)))
                        {
                            if(!chunk.WorkIds.All(missing.Contains)){partial.AddRange(chunk.WorkIds.Where(missing.Contains));continue;}
                            token.ThrowIfCancellationRequested();
                            var part=await fetch("chunk",version,chunk.Id,chunk.WorkIds,token);PayloadRequests++;PayloadBytes+=PayloadLength(part);
                            var records=await Task.Run(()=>Unpack(part,chunk,works,token),token);
                            await Task.Run(()=>_database.Stage(records,token),token);
                            done+=records.Length;Publish("下载、解压并校验",done,total,initial);
                        }
                        foreach(var batch in Batches(partial,works))
                        {
                            token.ThrowIfCancellationRequested();
                            var reply=await fetch("works",version,"",batch,token);PayloadRequests++;
                            var parts=JsonData.Array(reply,"parts");
                            // Exactly one part per requested work, each its whole body.
                            if(parts.Length!=batch.Length||parts.Select(p=>JsonData.Text(p,"id")).Distinct().Count()!=batch.Length||parts.Any(p=>!batch.Contains(JsonData.Text(p,"id"))))throw new InvalidDataException("目录作品分批不完整");
                            var records=parts.Select(p=>{var work=works[JsonData.Text(p,"id")];PayloadBytes+=PayloadLength(p);var body=Convert.FromBase64String(JsonData.Text(p,"payload"));
                                if(body.Length!=work.Bytes)throw new InvalidDataException("目录作品大小不符");return new EmbyDirectoryRecord(work.Id,work.Digest,body,work.ItemIds);}).ToArray();
                            await Task.Run(()=>_database.Stage(records,token),token);
                            done+=records.Length;Publish("下载、解压并校验",done,total,initial);
                        }
                        Publish("正在启用数据库",done,total,initial);
                        await verify(token);
                        await Task.Run(()=>_database.Activate(manifest,roots,token),token);
                    }
                    _checkpoint=HybridSyncCheckpoint.Accepted(_checkpoint,DateTimeOffset.UtcNow);_summaryVersion=version;_pending=false;LastError="";Save();
                    Publish("数据库已下载并启用",total,total,initial,true);
                    return;
                }
                catch(HttpRequestException error) when(error.StatusCode==HttpStatusCode.Gone&&restart==0){Publish("目录版本已更新，正在重新开始",done,total,initial);}
            }
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested){Publish("已暂停，空闲后续传",done,total,initial);throw;}
        catch(Exception error)
        {
            LastError=error.Message;DeferFailure();
            if(error is HttpRequestException{StatusCode:null or HttpStatusCode.TooManyRequests or>=HttpStatusCode.InternalServerError}||error is OperationCanceledException)ReportUnavailable();
            else Publish(error.Message+"；本地数据保留",done,total,initial,false,true);
        }
        finally{_gate.Release();}
    }

    /// <summary>
    /// Checks the compressed size and hash, inflates to the exact raw size and cuts the result into
    /// the chunk's works in order; the bodies must use up the raw bytes exactly. Stage checks each
    /// body's digest.
    /// </summary>
    private static EmbyDirectoryRecord[] Unpack(JsonElement part,EmbyDirectoryChunk chunk,Dictionary<string,EmbyDirectoryWork> works,CancellationToken token)
    {
        var bytes=Convert.FromBase64String(JsonData.Text(part,"payload"));
        if(bytes.Length!=chunk.Bytes||EmbyDirectoryCodec.Sha(bytes)!=chunk.Sha256)throw new InvalidDataException("目录分片校验失败");
        var raw=EmbyDirectoryCodec.Gunzip(bytes,chunk.RawBytes,token);
        var records=new EmbyDirectoryRecord[chunk.WorkIds.Length];var offset=0;
        for(int i=0;i<records.Length;i++)
        {
            var work=works[chunk.WorkIds[i]];
            if(work.Bytes>raw.Length-offset)throw new InvalidDataException("目录分片长度不符");
            records[i]=new(work.Id,work.Digest,raw[offset..(offset+work.Bytes)],work.ItemIds);offset+=work.Bytes;
        }
        if(offset!=raw.Length)throw new InvalidDataException("目录分片长度不符");
        return records;
    }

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
