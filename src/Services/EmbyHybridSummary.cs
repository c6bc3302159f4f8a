/*
 * Validates shared catalogue summaries, merges paged updates into them and stores them on local
 * disk, alongside a week-long access scope. EmbyHybridData checks a summary before any item is
 * built and rejects the whole snapshot on the first bad field, hash, duplicate or size. It also
 * strips personal keys from item details and rebuilds a manifest from a baseline plus fetched
 * pages. EmbyHybridStore keeps one JSON file per name under a per-user folder chosen by
 * BindScopeAsync, but always keeps scope.json in the fixed transport folder. Writes go through a
 * temporary file, and reads return null on I/O or parse failure.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleNor.Models;

namespace PelleNor.Services;

public static class EmbyHybridData
{
    /// <summary>
    /// True only for exactly 64 hex digits in either case, so a 63-character string or one
    /// containing "g" fails.
    /// </summary>
    public static bool IsHexDigest(string value)=>value.Length==64&&value.All(Uri.IsHexDigit);
    /// <summary>
    /// The work an entry belongs to, as the site's detail endpoint names it: the catalogue work key
    /// (the summary's workKey or the directory's workID), or the item's own id when it has none.
    /// </summary>
    public static string Source(EmbyItem entry)=>entry.CatalogWorkKey.Length>0?entry.CatalogWorkKey:entry.Id;
    /// <summary>
    /// Walks every nested object and array and throws if any property name at any depth is on the
    /// list, compared case-insensitively. Only names are checked; values are never changed.
    /// </summary>
    public static void Public(JsonElement value)
    {
        if(value.ValueKind==JsonValueKind.Object)
            foreach (var child in value.EnumerateObject())
            {
                if(new[]{"UserData","AccessToken","ApiKey","Password","Username","UserId","Path","DirectStreamUrl","TranscodingUrl","RequiredHttpHeaders","Cookie","Authorization","summaryToken"}.Contains(child.Name,StringComparer.OrdinalIgnoreCase))
                    throw new InvalidDataException("公共摘要包含私人字段");
                Public(child.Value);
            }
        else if(value.ValueKind==JsonValueKind.Array)
            foreach (var child in value.EnumerateArray()) Public(child);
    }
    /// <summary>
    /// Every check throws InvalidDataException, so a single bad entry rejects the entire snapshot
    /// rather than skipping it.
    /// </summary>
    public static EmbyHybridSnapshot Parse(JsonElement root,EmbyService emby,EmbySession session)
    {
        // The size is measured on the raw JSON text, before any entry is read. schemaVersion must
        // be exactly 1.
        if(root.GetRawText().Length>32*1024*1024||JsonData.Number(root,"schemaVersion")!=1||!IsHexDigest(JsonData.Text(root,"serverKey"))||!IsHexDigest(JsonData.Text(root,"version")))throw new InvalidDataException("摘要格式无效");
        if(JsonData.Get(root,"entries").ValueKind!=JsonValueKind.Array||JsonData.Get(root,"libraries").ValueKind!=JsonValueKind.Array||JsonData.Get(root,"rootIDs").ValueKind!=JsonValueKind.Array)throw new InvalidDataException("摘要缺少完整清单");
        // The private-field scan runs over the whole root before any item is parsed.
        Public(root);
        EmbyDirectoryPresentation.ValidatePublic(root,false);
        var roots=JsonData.Array(root,"rootIDs").Select(i=>i.GetString()??"").ToArray();
        // A null root id becomes "" and is rejected together with empty and repeated ids.
        if(roots.Any(string.IsNullOrEmpty)||roots.Distinct().Count()!=roots.Length)throw new InvalidDataException("摘要根库重复");
        var libraries=JsonData.Array(root,"libraries").Select(i=>new EmbyLibrary(JsonData.Text(i,"id"),JsonData.Text(i,"name"),JsonData.Text(i,"collectionType"))).ToArray();
        if(libraries.Any(l=>l.Id.Length==0)||libraries.Select(l=>l.Id).Distinct().Count()!=libraries.Length)throw new InvalidDataException("摘要库无效");
        var rawEntries=JsonData.Array(root,"entries");
        if(rawEntries.Length>100000)throw new InvalidDataException("摘要过大");
        var ids=new HashSet<string>();
        var items=new List<EmbyItem>();
        foreach(var entry in rawEntries)
        {
            var id=JsonData.Text(entry,"id");var library=JsonData.Text(entry,"libraryID");var raw=JsonData.Get(entry,"item");
            // Because && binds tighter than ||, workKey must be a valid hash only when the entry
            // has no directory object. The id must also match the raw item's own Id and point to a
            // listed library.
            if(id.Length==0||!ids.Add(id)||id!=JsonData.Text(raw,"Id")||!libraries.Any(l=>l.Id==library)||!IsHexDigest(JsonData.Text(entry,"digest"))||JsonData.Get(entry,"directory").ValueKind!=JsonValueKind.Object&&!IsHexDigest(JsonData.Text(entry,"workKey")))throw new InvalidDataException("摘要条目无效");
            var directory=JsonData.Get(entry,"directory");
            if(directory.ValueKind==JsonValueKind.Object&&(JsonData.Number(directory,"schemaVersion")!=1||JsonData.Text(directory,"workID").Length==0))throw new InvalidDataException("目录摘要身份无效");
            // Season numbers come from the directory when one exists, otherwise from the entry.
            // Directory seasons may include 0, while entry seasons must be positive: [0,1] passes
            // with a directory and fails without one.
            var visibleSeasons=JsonData.Array(directory.ValueKind==JsonValueKind.Object?directory:entry,"seasonNumbers").Select(n=>n.GetInt32()).ToArray();
            if(visibleSeasons.Any(n=>directory.ValueKind==JsonValueKind.Object?n<0:n<=0)||visibleSeasons.Distinct().Count()!=visibleSeasons.Length)throw new InvalidDataException("摘要季号无效");
            var parsed=emby.ParseCatalogItem(raw,session,JsonData.Text(entry,"workKey"))??throw new InvalidDataException("摘要媒体无效");
            parsed=EmbyDirectoryPresentation.Apply(parsed,directory,JsonData.Get(raw,"CatalogArtwork"),emby,session);
            // The display library is kept only if it is one of the listed libraries, otherwise the
            // entry's libraryID is used. Seasons are sorted, and personal state is marked unknown
            // because UserData was rejected.
            items.Add(parsed with{LibraryId=libraries.Any(l=>l.Id==parsed.DisplayLibraryId)?parsed.DisplayLibraryId:library,AvailableSeasons=visibleSeasons.Order().ToArray(),PersonalStateKnown=false});
        }
        // Playlist libraries are dropped from the library list only; items keep their ids. A
        // missing or non-numeric updatedAt becomes 0, and the root is cloned so the snapshot
        // outlives its document.
        return new EmbyHybridSnapshot(root.Clone(),JsonData.Text(root,"version"),JsonData.Text(root,"serverKey"),roots,libraries.Where(l=>l.CollectionType!="playlists"&&l.Name!="播放列表").ToArray(),items.ToArray(),JsonData.Get(root,"updatedAt").TryGetDouble(out var date)?date:0);
    }
    /// <summary>
    /// Copies the detail into a mutable node, removes personal keys, then runs the public
    /// validation on the result, which may still throw.
    /// </summary>
    public static JsonElement CleanDetail(JsonElement raw)
    {
        var node=JsonNode.Parse(raw.GetRawText())!;
        static void Scrub(JsonNode? current)
        {
            // Keys are copied to an array first because removing from a JsonObject while
            // enumerating it would fail.
            if(current is JsonObject o)foreach(var key in o.Select(p=>p.Key).ToArray())
                {
                    // Removes UserData, Path, UserId, DirectStreamUrl, TranscodingUrl and ImageUrl
                    // in any case, any key containing token, password, cookie or apikey, and
                    // RequiredHttpHeaders in exact case. Only kept values are searched further.
                    if (!key.Equals("UserData",StringComparison.OrdinalIgnoreCase)&&!key.Equals("Path",StringComparison.OrdinalIgnoreCase)&&!key.Equals("UserId",StringComparison.OrdinalIgnoreCase)&&!key.Contains("token",StringComparison.OrdinalIgnoreCase)&&!key.Contains("password",StringComparison.OrdinalIgnoreCase)&&!new[]{"DirectStreamUrl","TranscodingUrl","ImageUrl"}.Contains(key,StringComparer.OrdinalIgnoreCase)&&!key.Contains("cookie",StringComparison.OrdinalIgnoreCase)&&!key.Contains("apikey",StringComparison.OrdinalIgnoreCase)&&key!="RequiredHttpHeaders"){Scrub(o[key]);continue;}o.Remove(key);
                }
            else if(current is JsonArray a)foreach(var item in a)Scrub(item);
        }
        Scrub(node);var clean=JsonSerializer.SerializeToElement(node);EmbyDirectoryPresentation.ValidatePublic(clean,false);return clean;
    }
    /// <summary>
    /// Returns, sorted, the manifest ids whose digest is new or differs from the baseline. Ids
    /// present only in the baseline are not reported.
    /// </summary>
    public static string[] Changed(JsonElement baseline,JsonElement manifest)
    {
        var desired=Descriptors(manifest);var old=JsonData.Array(baseline,"entries").ToDictionary(r=>JsonData.Text(r,"id"),r=>JsonData.Text(r,"digest"));
        return desired.Where(p=>old.GetValueOrDefault(p.Key)!=p.Value).Select(p=>p.Key).Order().ToArray();
    }
    private static Dictionary<string,string> Descriptors(JsonElement manifest)
    {
        if(JsonData.Get(manifest,"entries").ValueKind!=JsonValueKind.Array)throw new InvalidDataException("摘要缺少清单");
        // Every manifest entry needs a non-empty id, a hash digest and an id not seen before.
        var result=new Dictionary<string,string>();foreach(var e in JsonData.Array(manifest,"entries"))if(JsonData.Text(e,"id").Length==0||!IsHexDigest(JsonData.Text(e,"digest"))||!result.TryAdd(JsonData.Text(e,"id"),JsonData.Text(e,"digest")))throw new InvalidDataException("摘要清单无效");
        if(result.Count>100000)throw new InvalidDataException("摘要清单过大");
        return result;
    }
    public static JsonElement Merge(JsonElement baseline,JsonElement manifest,IEnumerable<(string[] ids,JsonElement result)> pages)
    {
        var desired=Descriptors(manifest);var entries=JsonData.Array(baseline,"entries").ToDictionary(r=>JsonData.Text(r,"id"),r=>r.Clone());
        foreach(var batch in pages)
        {
            var received=JsonData.Array(batch.result,"entries");
            // A page must carry the manifest's version and exactly as many entries as ids
            // requested, with no repeats, no unrequested ids and each digest equal to the
            // manifest's.
            if(JsonData.Text(batch.result,"version")!=JsonData.Text(manifest,"version")||received.Length!=batch.ids.Length||received.Select(r=>JsonData.Text(r,"id")).Distinct().Count()!=received.Length||received.Any(r=>!batch.ids.Contains(JsonData.Text(r,"id"))||desired.GetValueOrDefault(JsonData.Text(r,"id"))!=JsonData.Text(r,"digest")))throw new InvalidDataException("摘要分页不完整");
            // Fetched entries overwrite baseline entries with the same id.
            foreach(var item in received)entries[JsonData.Text(item,"id")]=item.Clone();
        }
        // Every manifest id must now resolve to an entry with the expected digest, whether from
        // the baseline or a page.
        if(desired.Any(p=>!entries.TryGetValue(p.Key,out var e)||JsonData.Text(e,"digest")!=p.Value))throw new InvalidDataException("摘要尚未完成");
        var node=JsonNode.Parse(manifest.GetRawText())!.AsObject();
        // Response-only fields are removed so the merged result looks like a stored summary.
        foreach(var name in new[]{"ok","available","summaryToken","updating","notModified"})node.Remove(name);
        // Entries are rebuilt from manifest ids sorted by id, so baseline entries missing from the
        // manifest are dropped.
        node["entries"]=new JsonArray(desired.Keys.Order().Select(id=>JsonNode.Parse(entries[id].GetRawText())!).ToArray());
        return JsonSerializer.SerializeToElement(node);
    }
}

public sealed class EmbyHybridStore
{
    /// <summary>
    /// Starts as the transport folder and is replaced by BindScopeAsync. All names except "scope"
    /// are read and written here.
    /// </summary>
    private string _folder;
    private readonly string _root;
    private readonly string _transportFolder;
    private readonly EmbySession _session;
    private readonly long _uid;
    /// <summary>
    /// Chooses the scope-specific folder. If it holds no matching summary yet, copies the first
    /// candidate folder's matching, validated current.json into it.
    /// </summary>
    public async Task BindScopeAsync(EmbyHybridScope scope,IEnumerable<string> routes,CancellationToken token,IEnumerable<string>? legacyTokens=null)
    {
        var selected=Path.Combine(_root,EmbyPublicCacheIdentity.Key(_session,_uid,scope));
        var candidates=EmbyPublicCacheIdentity.Candidates(_session,routes,legacyTokens).Select(s=>Path.Combine(_root,EmbyPublicCacheIdentity.LegacyKey(s,_uid))).ToArray();
        // Set before ReadAsync so that current is looked up in the newly selected folder.
        _folder=selected;
        var existing=await ReadAsync("current",token);
        if(existing is{} value&&Matches(value,scope))return;
        foreach(var folder in candidates)
        {
            token.ThrowIfCancellationRequested();
            var file=Path.Combine(folder,"current.json");
            // A candidate that cannot be read, parsed or validated is skipped and the next one is
            // tried.
            try{
                if(!File.Exists(file)||new FileInfo(file).Length>32*1024*1024)continue;
                var text=await File.ReadAllTextAsync(file,token);
                using var doc=JsonDocument.Parse(text);
                if(!Matches(doc.RootElement,scope))continue;
                EmbyHybridData.Public(doc.RootElement);EmbyDirectoryPresentation.ValidatePublic(doc.RootElement,false);
                // After the first successful copy the search stops.
                await SaveAsync("current",doc.RootElement,token);
                break;
            }catch(Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException){}
        }
    }
    private static bool Matches(JsonElement value,EmbyHybridScope scope)
    {
        // A missing property or a wrong value kind counts as a non-match instead of throwing.
        try{return EmbyHybridData.IsHexDigest(value.GetProperty("version").GetString()??"")&&scope.Permits(value.GetProperty("serverKey").GetString()??"",value.GetProperty("rootIDs").EnumerateArray().Select(x=>x.GetString()??"").ToArray());}
        catch(Exception ex) when(ex is KeyNotFoundException or InvalidOperationException){return false;}
    }
    /// <summary>
    /// Left at its default until SaveScopeAsync or OfflineScopeAsync sets it.
    /// </summary>
    public DateTimeOffset ScopeExpires{get;private set;}
    public EmbyHybridStore(EmbySession session,long uid,string? root=null)
    {
        _session=session;_uid=uid;
        _root=root??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObviRel","hybrid-summary");
        _transportFolder=Path.Combine(_root,EmbyPublicCacheIdentity.LegacyKey(session,uid));_folder=_transportFolder;
    }
    public async Task<JsonElement?> ReadAsync(string name,CancellationToken token)
    {
        try{
            // A missing file makes FileInfo.Length throw FileNotFoundException, an IOException, so
            // the method returns null. A file over 32 MiB also returns null.
            var file=Path.Combine(name=="scope"?_transportFolder:_folder,name+".json");if(new FileInfo(file).Length>32*1024*1024)return null;
            using var doc=JsonDocument.Parse(await File.ReadAllTextAsync(file,token));
            // Cloned because the document is disposed when the method returns.
            return doc.RootElement.Clone();
        }catch(Exception ex) when(ex is IOException or JsonException or UnauthorizedAccessException){return null;}
    }
    public async Task SaveAsync(string name,JsonElement data,CancellationToken token)
    {
        Directory.CreateDirectory(name=="scope"?_transportFolder:_folder);var file=Path.Combine(name=="scope"?_transportFolder:_folder,name+".json");var temp=file+Guid.NewGuid().ToString("N")+".tmp";
        // The content is written to a uniquely named temp file and then moved over the target.
        // Cancellation is checked before the move, so a cancelled save leaves the old file in
        // place; the finally block removes any leftover temp file.
        try{await File.WriteAllTextAsync(temp,data.GetRawText(),token);token.ThrowIfCancellationRequested();File.Move(temp,file,true);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    public void TrimDetails()
    {
        // Newest files are counted first. Once the running total passes 128 MiB, that file and
        // every older one are deleted: with 100, 20 and 30 MiB files, the 30 MiB oldest is
        // removed.
        try{var total=0L;foreach(var file in new DirectoryInfo(_folder).GetFiles("detail-*.json").OrderByDescending(f=>f.LastWriteTimeUtc)){total+=file.Length;if(total>128L*1024*1024)file.Delete();}}
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}
    }
    public void InvalidateScope()
    {try{File.Delete(Path.Combine(_transportFolder,"scope.json"));}catch(IOException){}}

    public async Task SaveScopeAsync(EmbyHybridScope scope,CancellationToken token)
    {
        var now=DateTimeOffset.UtcNow;
        // Stored as an object holding scope and verifiedAt, the layout OfflineScopeAsync reads
        // back.
        await SaveAsync("scope",JsonSerializer.SerializeToElement(new{scope,verifiedAt=now}),token);
        ScopeExpires=now.AddDays(7);
    }
    /// <summary>
    /// The stored "old" summary when it belongs to this server and root set, otherwise a summary
    /// with no entries, against which a merge needs every entry from the pages.
    /// </summary>
    public async Task<JsonElement> SummaryBaselineAsync(string serverKey,string[] rootIds,CancellationToken token)
    {
        var old=await ReadAsync("old",token);
        if(old is{} value&&JsonData.Get(value,"entries").ValueKind==JsonValueKind.Array&&Matches(value,new EmbyHybridScope(serverKey,rootIds,true)))return value;
        return JsonSerializer.SerializeToElement(new{entries=Array.Empty<object>()});
    }
    /// <summary>
    /// True while scope.json holds a scope verified within the last seven days that permits this
    /// server and root set; InvalidateScope makes it false.
    /// </summary>
    public async Task<bool> HasScopeAsync(string serverKey,string[] rootIds,CancellationToken token)=>
        await OfflineScopeAsync(token) is{} scope&&scope.Permits(serverKey,rootIds);
    public async Task<EmbyHybridScope?> OfflineScopeAsync(CancellationToken token)
    {
        try{
            if(await ReadAsync("scope",token) is not {} value)return null;
            // ScopeExpires is updated from the stored time even when the scope turns out to be
            // expired.
            var date=value.GetProperty("verifiedAt").GetDateTimeOffset();var age=DateTimeOffset.UtcNow-date;ScopeExpires=date.AddDays(7);
            // Accepted only if verified within the last seven days. A timestamp in the future
            // gives a negative age and is rejected.
            return age>=TimeSpan.Zero&&age<TimeSpan.FromDays(7)?JsonSerializer.Deserialize<EmbyHybridScope>(value.GetProperty("scope")):null;
        }catch(Exception ex) when(ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException){return null;}
    }
}
