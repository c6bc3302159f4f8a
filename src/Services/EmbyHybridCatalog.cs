/*
 * Keeps a permission-checked local copy of a media server's catalogue summary and serves item
 * details from it. Every public operation first confirms an unrestricted scope, either fresh from
 * the server or, on a network failure, from the store, and then binds the store and directory
 * database to that scope's identity. RefreshAsync fetches a summary manifest and its pages, merges
 * them with the stored baseline and saves the result. Detail reads try the directory database,
 * then a per-version cache, then the site. Personal favourite and progress state is then merged in
 * from the local UserData table.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using PelleNor.Models;
namespace PelleNor.Services;
public sealed class EmbyHybridCatalog
{
    readonly EmbyService _emby;
    readonly PortalClient _portal;
    readonly EmbySession _session;
    readonly EmbyHybridStore _store;
    /// <summary>
    /// _token is the summary token returned by the portal, and _expires is when it lapses. Both are
    /// cleared whenever the scope changes or is revoked.
    /// </summary>
    string _token=""; DateTimeOffset _expires,_checked; bool _updating; EmbyHybridScope? _scope; readonly Dictionary<string,string> _legacyDetailVersions=[];
    public EmbyHybridSnapshot? Snapshot { get; private set; }
    public string LastFailure { get; private set; }=""; public int SummaryRequests{get;private set;} public int PageRequests{get;private set;} public int DetailRequests{get;private set;} public int? LastHttpStatus{get;private set;} public bool DirectFallback{get;private set;}
    public bool Due=>SummaryDue();
    readonly long _uid;
    readonly string?_cacheRoot;
    readonly string[]_routes;
    readonly string[]_legacyTokens;
    /// <summary>
    /// Allows one refresh at a time. The retries in RefreshCoreAsync recurse inside the held gate
    /// instead of waiting on it again.
    /// </summary>
    readonly SemaphoreSlim _gate=new(1);
    /// <summary>
    /// Assigned before it is awaited, so a faulted or cancelled open leaves _directory throwing
    /// until a later bind succeeds.
    /// </summary>
    Task<EmbyDirectoryCoordinator>? _directoryTask;
    DateTimeOffset _scopeVerified;
    string _publicIdentity="";
    /// <summary>
    /// Sync checkpoint that decides when a summary refresh is due. It is persisted under "sync"
    /// together with the snapshot it belongs to.
    /// </summary>
    HybridSyncCheckpoint _sync=new(null,false,0,null);
    public EmbyHybridCatalog(EmbyService emby,PortalClient portal,EmbySession session,long uid,string?root=null,IEnumerable<string>?routes=null,IEnumerable<string>?legacyTokens=null)
    {
        _emby=emby;_portal=portal;_session=session;_uid=uid;_cacheRoot=root;_routes=(routes??[]).ToArray();
        _legacyTokens=(legacyTokens??[]).ToArray();
        _store=new EmbyHybridStore(session,uid,root);
    }
    /// <summary>
    /// Does nothing when the identity is unchanged. Otherwise it drops the snapshot and token,
    /// rebinds the store and opens the directory database on a worker thread. The identity is
    /// recorded only after the open succeeds, so a failure makes the next call retry.
    /// </summary>
    async Task BindPublicScopeAsync(CancellationToken token)
    {
        var scope=_scope!;
        var identity=EmbyPublicCacheIdentity.Key(_session,_uid,scope);
        if(identity==_publicIdentity)return;
        Snapshot=null;_token="";_legacyDetailVersions.Clear();
        await _store.BindScopeAsync(scope,_routes,token,_legacyTokens);
        _directoryTask=Task.Run(()=>new EmbyDirectoryCoordinator(EmbyDirectoryDatabase.OpenValidated(
            _session,_uid,scope,_routes,_cacheRoot is null?null:Path.Combine(_cacheRoot,"directory-v1"),token,_legacyTokens)),token);
        await _directoryTask.WaitAsync(token);_publicIdentity=identity;
    }
    static bool Network(Exception e)
    {
        // Counts as transient: a transport failure with no status, 429, any 5xx, or any
        // cancellation.
        if(e is HttpRequestException h)return h.StatusCode is null or HttpStatusCode.TooManyRequests or>=HttpStatusCode.InternalServerError;
        return e is OperationCanceledException;
    }
    async Task<bool> ScopeAsync(CancellationToken token,bool force=false)
    {
        // Shortcut that rebinds without a server call when the scope is unrestricted and was
        // verified under ten minutes ago. The callers shown here all pass force=true.
        if(!force&&_scope is{Unrestricted:true}&&DateTimeOffset.UtcNow-_scopeVerified<TimeSpan.FromMinutes(10)){await BindPublicScopeAsync(token);return true;}
        try{_scope=await _emby.GetHybridScopeAsync(_session,token);_scopeVerified=DateTimeOffset.UtcNow;await _store.SaveScopeAsync(_scope,token);}
        catch(Exception e) when(!token.IsCancellationRequested&&Network(e)){_scope=await _store.OfflineScopeAsync(token);}
        catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
        catch{_store.InvalidateScope();Snapshot=null;_token="";throw;}
        // Any scope that is not unrestricted, including a missing offline one, clears the snapshot
        // and token and reports "scope-unavailable".
        if(_scope is not{Unrestricted:true}){LastFailure="scope-unavailable";_store.InvalidateScope();Snapshot=null;_token="";return false;}
        await BindPublicScopeAsync(token);return true;
    }
    public async Task<bool> LoadAsync(CancellationToken token)
    {
        // Refuses to load when the scope check fails or the current snapshot is no longer
        // permitted by the fresh scope.
        if(!await ScopeAsync(token,true)||Snapshot!=null&&!_scope!.Permits(Snapshot.ServerKey,Snapshot.RootIds))return false;
        var candidates=new List<EmbyHybridSnapshot>();
        async Task Consider(JsonElement raw)
        {
            try{var snapshot=await Task.Run(()=>EmbyHybridData.Parse(raw,_emby,_session),token);
                if(_scope!.Permits(snapshot.ServerKey,snapshot.RootIds))candidates.Add(snapshot);}
            catch(Exception e) when(e is InvalidDataException or JsonException or InvalidOperationException or FormatException){}
        }
        var old=await _store.ReadAsync("old",token);
        if(old.HasValue)await Consider(old.Value);
        var summary=_legacyTokens.Length==0?null:await _store.ReadAsync("legacy-summary",token);
        if(summary.HasValue)await Consider(summary.Value);
        // The newest permitted candidate wins. If "old" was updated at T1 and the legacy summary
        // at a later T2, the legacy one becomes the snapshot.
        Snapshot=candidates.OrderByDescending(s=>s.UpdatedAt).FirstOrDefault();
        await RestoreSyncAsync(token);
        return Snapshot!=null;
    }
    public async Task<bool> RefreshAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try{return await RefreshCoreAsync(token);}
        finally{_gate.Release();}
    }
    async Task<bool> RefreshCoreAsync(CancellationToken token,int restart=0)
    {
        if(!await ScopeAsync(token,true))return false;
        // The previous token is sent and the returned one replaces it. The local summaryToken
        // keeps every page of this refresh on the same token even if _token changes.
        try{SummaryRequests++;var r=await _portal.EmbySummaryAsync(_token,token,true);var summaryToken=r.Value.SummaryToken;_token=summaryToken;_expires=r.Value.ExpiresAt;
            await ScopeAsync(token,true);var m=r.Value.Manifest;
            var baseline=await _store.SummaryBaselineAsync(m.ServerKey,m.RootIds,token);
            var pages=new List<(string[] ids,JsonElement value)>();
            async Task<(string[] ids,JsonElement value)> pageAsync(string[] batch)
            {
                PageRequests++;
                return (batch,await _portal.EmbySummaryPageAsync(summaryToken,batch,token));
            }
            // Batches are fetched four at a time. Ten batches make three rounds of 4, 4 and 2, and
            // WhenAll keeps the pages in batch order.
            foreach(var group in m.PageBatches.Chunk(4))
            {
                token.ThrowIfCancellationRequested();
                pages.AddRange(await Task.WhenAll(group.Select(pageAsync)));
            }
            var merged=await Task.Run(()=>EmbyHybridData.Merge(baseline,m,pages),token);
            var snapshot=await Task.Run(()=>EmbyHybridData.Parse(merged,_emby,_session),token);
            // The merged result is saved only if the store still holds a scope for this server and
            // these roots; otherwise the old snapshot stays.
            token.ThrowIfCancellationRequested();if(!await _store.HasScopeAsync(snapshot.ServerKey,snapshot.RootIds,token))return false;
            // "old" is the entry LoadAsync reads back; the version-keyed copy is kept alongside
            // it.
            await Task.WhenAll(_store.SaveAsync("old",merged,token),_store.SaveAsync($"summary-{snapshot.Version}",merged,token));
            Snapshot=snapshot;_updating=false;_sync=HybridSyncCheckpoint.Accepted(_sync,DateTimeOffset.UtcNow);
            await SaveSyncAsync(token);return true;}
        catch(HttpRequestException e) when(HybridSyncProtocol.Relogin(e)&&restart<2){if(token.IsCancellationRequested)return false;_portal.Drop();if(!await _portal.KeepAliveAsync(CancellationToken.None))return false;await ScopeAsync(token,true);return await RefreshCoreAsync(token,restart+1);}
        catch(HttpRequestException e){
            // 401 or 403 revokes the scope. Every other HTTP failure only returns false.
            if(e.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)RevokeScope();return false;}
        catch(OperationCanceledException) when(token.IsCancellationRequested){return false;}
        catch(Exception e) when(e is FormatException or JsonException or InvalidDataException||e is InvalidOperationException and not ObjectDisposedException){return false;}
        catch(ObjectDisposedException)when(restart<2){return await RefreshCoreAsync(token,restart+1);}
    }
    public async Task<EmbyCatalog?> DetailAsync(string id,CancellationToken token)
    {
        var publicDetail=await ReadPublicDetailAsync(id,token);if(publicDetail==null)return null;
        // Personal state is looked up for the related and episode ids. Main is merged only if its
        // id appears among them.
        return await HydratePersonalAsync(publicDetail.Catalog,publicDetail.Catalog.Related.Concat(publicDetail.Catalog.Episodes).Select(i=>i.Id),token);
    }
    /// <summary>
    /// Throws until BindPublicScopeAsync has opened the directory successfully. DirectoryDue checks
    /// the task first and returns false instead of throwing.
    /// </summary>
    EmbyDirectoryCoordinator _directory =>_directoryTask is{IsCompletedSuccessfully:true}
        ?_directoryTask.Result:throw new InvalidOperationException("请先核验目录权限");
    public EmbyDirectoryCoordinator Directory =>_directory;
    public bool DirectoryDue(bool entry)=>Snapshot!=null&&_directoryTask is{IsCompletedSuccessfully:true}&&_directory.Due(entry,Snapshot.Version);
    public async Task<bool> SyncDirectoryAsync(CancellationToken token)
    {
        if(!await ScopeAsync(token,true)||Snapshot is not{} snapshot)return false;
        // The coordinator gets the token-checked fetch and a callback that re-verifies scope, so
        // it can stop if permissions change mid-sync.
        await Directory.SyncAsync(snapshot.Version,FetchDirectoryAsync,VerifyDirectoryScopeAsync,token);
        return true;
    }
    public void RevokeScope(){Snapshot=null;_scope=null;_token="";_store.InvalidateScope();}
    public async Task<EmbyPublicDetail?> ReadPublicDetailAsync(string id,CancellationToken token)
    {
        // The scope and snapshot are captured once so the whole lookup works against one
        // consistent pair.
        var scope=_scope;var snapshot=Snapshot;
        if(scope==null||snapshot==null||!scope.Permits(snapshot.ServerKey,snapshot.RootIds))return null;
        var found=await Task.Run(()=>_directory.Database.Read(id,scope),token);
        if(found is{} row)
        {
            using var document=JsonDocument.Parse(row.body);
            // For a directory row, the flag is true only when the row's version equals the
            // snapshot version.
            return new(await Task.Run(()=>EmbyDirectoryPresentation.Parse(document.RootElement,_emby,_session,false),token),row.work==snapshot.Version);
        }
        // The id may be either the item id or its catalogue work key.
        var entry=snapshot.Items.FirstOrDefault(i=>i.Id==id||i.CatalogWorkKey==id);if(entry is null)return null;
        var key=PublicDetailKey(entry,snapshot.Version);
        var cached=await _store.ReadAsync(key,token);if(cached.HasValue)return new(await Task.Run(()=>EmbyDirectoryPresentation.Parse(cached.Value,_emby,_session,false),token),true);
        DetailRequests++;var url=_portal.SitePublicApi+"/emby/detail?entry="+Uri.EscapeDataString(EmbyHybridData.Source(entry))+
            "&part="+Uri.EscapeDataString(entry.Id)+"&symlink="+(_session.Playback==PlaybackSource.External?1:0);
        HttpResponseMessage response;
        // 403, 410 or a format error yields null. Other failures propagate to the caller.
        try{response=await _portal.LoadAsync(()=>new HttpRequestMessage(HttpMethod.Get,url),token,sessionAgnostic:true);}
        catch(Exception e) when(e is HttpRequestException h&&(h.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Gone)||e is FormatException)
        {return null;}
        JsonElement raw;
        using(response){await using var stream=await response.Content.ReadAsStreamAsync(token);using var document=await JsonDocument.ParseAsync(stream,cancellationToken:token);
            // Cloned because the parsed document is disposed when the block ends.
            raw=document.RootElement.Clone();}
        // 钉住当前版本的 Current/Stale 上下文，以免详情等待重鉴权或绑定期间 Snapshot 前进。
        if(!scope.Permits(snapshot.ServerKey,snapshot.RootIds))return null;
        await _store.SaveAsync(key,raw,token);
        return new(await Task.Run(()=>EmbyDirectoryPresentation.Parse(raw,_emby,_session,false),token),false);
    }
    /// <summary>
    /// Uses the item's own content version when present, otherwise the summary version. An empty
    /// content version, summary "v7" and id "42" hash "v7|42".
    /// </summary>
    static string PublicDetailKey(EmbyItem item,string summaryVersion)=>
        "detail-"+EmbyCatalogStore.Hash((item.DirectoryContentVersion.Length>0?item.DirectoryContentVersion:summaryVersion)+"|"+item.Id);
    async Task RestoreSyncAsync(CancellationToken token)
    {
        var snapshot=Snapshot;if(snapshot==null)return;
        try{var raw=await _store.ReadAsync("sync",token);
            // A checkpoint is restored only for the same version, server key and root set. Root
            // order is ignored.
            if(raw is not null&&JsonSerializer.Deserialize<HybridSyncRecord>(raw.Value)is{} record&&record.Version==snapshot.Version&&
                record.ServerKey==snapshot.ServerKey&&record.RootIds.Order().SequenceEqual(snapshot.RootIds.Order()))
            {_sync=record.Summary;_updating=_sync.Updating;}}
        catch(JsonException){}
    }
    Task SaveSyncAsync(CancellationToken token)
    {
        // Without a snapshot there is nothing to key the record to, so nothing is written.
        var snapshot=Snapshot;if(snapshot==null)return Task.CompletedTask;
        return _store.SaveAsync("sync",JsonSerializer.SerializeToElement(new HybridSyncRecord(snapshot.Version,snapshot.ServerKey,snapshot.RootIds,_sync)),token);
    }
    public bool SummaryDue(bool entry=false)=>_sync.Due(DateTimeOffset.UtcNow,entry);
    async Task<JsonElement> FetchDirectoryAsync(string phase,string version,string chunk,string[] ids,CancellationToken ct)
    {if(DateTimeOffset.UtcNow>=_expires)throw new HttpRequestException("目录令牌需刷新",null,HttpStatusCode.Gone);return await _portal.EmbyDirectoryAsync(phase,_token,version,chunk,ids,ct,true);}
    async Task VerifyDirectoryScopeAsync(CancellationToken ct){if(!await ScopeAsync(ct,true)||Snapshot==null||!_scope!.Permits(Snapshot.ServerKey,Snapshot.RootIds))throw new UnauthorizedAccessException("目录权限发生变化");}
    public async Task<EmbyCatalog> HydratePersonalAsync(EmbyCatalog catalog,IEnumerable<string>ids,CancellationToken token)
    {
        // Duplicate ids are removed. An empty list skips the database query entirely.
        var items=ids.Distinct().ToArray();
        var own=await Task.Run(()=>{var found=new Dictionary<string,JsonElement>();if(items.Length==0)return found;
            using var connection=_emby.Connection();using var cmd=connection.CreateCommand();
            // The schema name is quoted with its inner quotes doubled. The ids go in as one JSON
            // array that SQLite's json_each expands, so the query text never varies with the id
            // count.
            cmd.CommandText="SELECT Data FROM \""+_session.Schema.Replace("\"","\"\"")+"\".UserData WHERE CustomDataKey = @k AND ItemId IN (SELECT value FROM json_each(@ids))";
            cmd.Parameters.AddWithValue("@k",_session.UserId);cmd.Parameters.AddWithValue("@ids",JsonSerializer.Serialize(items));
            using var reader=cmd.ExecuteReader();while(reader.Read()){var raw=AppService.Json(reader.GetString(0))["UserData"];
                if(raw.ValueKind!=JsonValueKind.Object)continue;
                // Keyed by the ItemId inside the JSON. Rows whose UserData is not an object are
                // ignored.
                found[JsonData.Text(raw,"ItemId")]=raw;}
            return found;},token);
        // Playback ticks are divided by 10^7, so 18,000,000,000 ticks become 1800 seconds. Items
        // with no row are left unchanged.
        EmbyItem Merge(EmbyItem item)=>own.TryGetValue(item.Id,out var value)?item with{PersonalStateKnown=true,IsFavorite=JsonData.Flag(value,"IsFavorite"),IsPlayed=JsonData.Flag(value,"Played"),
            ResumeSeconds=JsonData.Number(value,"PlaybackPositionTicks")/1e7,LastPlayedDate=JsonData.Text(value,"LastPlayedDate")}:item;
        return catalog with{Main=own.TryGetValue(catalog.Main.Id,out _)?Merge(catalog.Main):catalog.Main,Related=catalog.Related.Select(Merge).ToList(),
            Episodes=catalog.Episodes.Select(Merge).ToList()};
    }
}
