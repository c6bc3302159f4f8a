/*
 * Keeps a per-user, per-server copy of a media catalog on disk. The constructor picks a folder
 * from hashes of the portal uid, the user id and the server URL, or from an alias file that
 * Bootstrap rewrites once the server reports its key. The usual order is Bootstrap, then
 * Reconcile, then SavePage for each page of works, then Finish. Work files are written as soon as
 * they arrive. The shared State is saved to state.json. Every public call holds _gate, so the
 * state and the files change one caller at a time.
 */
using PelleNor.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelleNor.Services;

public sealed class EmbyCatalogStore
{
    /// <summary>
    /// Saved as state.json. Digests maps a work key to its digest, ItemWorks maps an item Id to a
    /// work key, and Home maps an Id to an entry holding libraryID and item. Complete is set only
    /// by Finish and cleared by Reconcile.
    /// </summary>
    public sealed class State
    {
        public Dictionary<string,string> Digests { get; set; } = new();
        public Dictionary<string,string> ItemWorks { get; set; } = new();
        public Dictionary<string,JsonElement> Home { get; set; } = new();
        public JsonElement Libraries { get; set; } = JsonSerializer.SerializeToElement(Array.Empty<object>());
        public Dictionary<string,JsonElement> UserData { get; set; } = new();
        public bool Complete { get; set; }
    }
    private readonly string _root;
    private readonly string _identity;
    private string _folder;
    private DateTime _lastFlush;
    /// <summary>
    /// Running total of work-file sizes. Zero means they have not been counted yet, and SavePage
    /// counts them on first use.
    /// </summary>
    private long _bytes;
    private State _state = new();
    private readonly object _gate = new();
    private string AliasPath { get; }
    public EmbyCatalogStore(EmbySession session,long portalUid,string? root=null)
    {
        _root=root??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObviRel","emby-catalog-sync");
        // Mixing the portal uid with the user id keeps each user's cache in a different folder.
        _identity=Hash(portalUid+"|"+session.UserId);
        var alias=Path.Combine(_root,Hash(_identity+"|"+session.ServerUrl.TrimEnd('/'))+".alias");
        _folder=Path.Combine(_root,Hash(_identity+"|"+session.ServerUrl.TrimEnd('/')));
        // The alias is used only if it is exactly 64 hex digits, so it names a single folder
        // directly under the root. On IOException the folder from the hashed URL stays.
        try{if(File.Exists(alias)&&Safe(File.ReadAllText(alias)))_folder=Path.Combine(_root,File.ReadAllText(alias));}catch(IOException){}
        AliasPath=alias;Load();
    }
    /// <summary>
    /// Lowercase hex of SHA-256 is always 64 characters, so every hash passes Safe.
    /// </summary>
    public static string Hash(string s)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    private static bool Safe(string s)=>s.Length==64&&s.All(Uri.IsHexDigit);
    private void Load()
    {
        // A missing, unreadable or corrupt state file starts from an empty State rather than
        // failing construction.
        try{_state=JsonSerializer.Deserialize<State>(File.ReadAllText(Path.Combine(_folder,"state.json")))??new();}catch(Exception ex) when(ex is IOException or JsonException or UnauthorizedAccessException){_state=new();}
    }
    /// <summary>
    /// Writes a .tmp file, then moves it over the target, so the target is never left half-written.
    /// The directory is created first because a new folder may not exist yet.
    /// </summary>
    private static void Atomic(string path,string data){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var t=path+".tmp";File.WriteAllText(t,data);File.Move(t,path,true);}
    private void Flush(){Atomic(Path.Combine(_folder,"state.json"),JsonSerializer.Serialize(_state));_lastFlush=DateTime.UtcNow;}
    /// <summary>
    /// Clean round-trips the element through a mutable JsonNode so that Scrub can edit it.
    /// </summary>
    public static JsonElement Clean(JsonElement raw)=>JsonSerializer.SerializeToElement(Scrub(JsonNode.Parse(raw.GetRawText())));
    internal static JsonNode? Scrub(JsonNode? node)
    {
        if(node is JsonObject o)
        {
            // The keys are copied to an array first, because removing from the object while
            // enumerating it would throw.
            foreach(var k in o.Select(p=>p.Key).ToArray())
            {
                // Matching is by case-insensitive substring, so keys such as ImageUrl or
                // AccessToken are dropped with their whole subtree. A Path string keeps only its
                // last segment, without the query: "C:\Media\ep1.mkv?x=1" becomes "ep1.mkv".
                if(k.Contains("token",StringComparison.OrdinalIgnoreCase)||k.Contains("password",StringComparison.OrdinalIgnoreCase)||k.Contains("url",StringComparison.OrdinalIgnoreCase)||k.Contains("cookie",StringComparison.OrdinalIgnoreCase)||k.Contains("apikey",StringComparison.OrdinalIgnoreCase))o.Remove(k);
                else if(k.Equals("Path",StringComparison.OrdinalIgnoreCase)&&o[k] is JsonValue v&&v.TryGetValue<string>(out var p))o[k]=p.Replace('\\','/').Split('/').Last().Split('?')[0];
                else Scrub(o[k]);
            }
        }
        else if(node is JsonArray a)foreach(var n in a)Scrub(n);
        return node;
    }
    public void Bootstrap(JsonElement raw)
    {
        lock(_gate)
        {
            // The server key must be 64 hex digits, because it picks the folder name.
            var key=JsonData.Text(raw,"serverKey","");if(!Safe(key))throw new InvalidDataException("目录服务器标识无效。");
            var next=Path.Combine(_root,Hash(_identity+"|"+key));
            // Moving to another folder discards the state in memory and loads that folder's own
            // state.json.
            if(next!=_folder){_folder=next;Load();}
            // The alias stores the folder name, so the next construction opens this folder without
            // knowing the server key.
            Atomic(AliasPath,Path.GetFileName(next));
            if(JsonData.Get(raw,"libraries").ValueKind==JsonValueKind.Array)_state.Libraries=Clean(JsonData.Get(raw,"libraries"));
            // Entries are keyed by item.Id. Entries without an Id are skipped, and a later
            // duplicate overwrites an earlier one.
            foreach(var e in JsonData.Array(raw,"entries")){var id=JsonData.Text(JsonData.Get(e,"item"),"Id","");if(id.Length>0)_state.Home[id]=Clean(e);}
            Flush();
        }
    }
    public string[] Reconcile(JsonElement manifest)
    {
        lock(_gate)
        {
            // Throws before anything is changed when the permission list is missing.
            if(JsonData.Get(manifest,"allowedParentIDs").ValueKind!=JsonValueKind.Array)throw new InvalidDataException("目录缺少权限范围。");
            var listed=JsonData.Array(manifest,"allowedParentIDs").Select(x=>x.GetString()??"").ToHashSet();
            // Works whose key or digest is not 64 hex digits are ignored. A repeated key makes
            // ToDictionary throw.
            var desired=JsonData.Array(manifest,"works").Where(w=>Safe(JsonData.Text(w,"key","")) && Safe(JsonData.Text(w,"digest","")))
                .ToDictionary(w=>JsonData.Text(w,"key",""),w=>JsonData.Text(w,"digest",""));
            // UserData is replaced as a whole. Clone detaches the values from the manifest's
            // document.
            _state.UserData=JsonData.Get(manifest,"parentUserData") is {ValueKind:JsonValueKind.Object} pud?pud.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.Clone()):new();
            _state.Complete=false;
            if(JsonData.Get(manifest,"libraries").ValueKind!=JsonValueKind.Undefined)_state.Libraries=Clean(JsonData.Get(manifest,"libraries"));
            // Only digests that match the manifest are kept. If the state holds k:d1 and the
            // manifest says k:d2, k is dropped and has to be fetched again.
            _state.Digests=_state.Digests.Where(p=>desired.GetValueOrDefault(p.Key)==p.Value).ToDictionary(p=>p.Key,p=>p.Value);
            // Item mappings that point at a dropped work go with it.
            _state.ItemWorks=_state.ItemWorks.Where(p=>_state.Digests.ContainsKey(p.Value)).ToDictionary(p=>p.Key,p=>p.Value);
            _state.Home=_state.Home.Where(p=>listed.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value);
            foreach(var id in _state.Home.Keys.ToArray())
            {
                var entry=_state.Home[id];
                var enriched=JsonNode.Parse(entry.GetRawText())!.AsObject();
                var ud=JsonData.Get(JsonData.Get(manifest,"parentUserData"),id);
                // The stored user data is replaced with the manifest's copy, or with an empty
                // object if the manifest has none for this Id.
                enriched["item"]!["UserData"]=ud.ValueKind==JsonValueKind.Object?JsonNode.Parse(ud.GetRawText()):new JsonObject();
                _state.Home[id]=JsonSerializer.SerializeToElement(enriched);
            }
            Flush();
            // Returns the keys that still need a SavePage: the digest is not stored, or its file
            // is gone.
            return desired.Where(p=>_state.Digests.GetValueOrDefault(p.Key)!=p.Value||!File.Exists(WorkPath(p.Key,p.Value))).Select(p=>p.Key).ToArray();
        }
    }
    private string WorkPath(string key,string digest)=>Path.Combine(_folder,$"{key}-{digest}.json");
    public void SavePage(JsonElement page)
    {
        lock(_gate)
        {
            foreach(var w in JsonData.Array(page,"works"))
            {
                var key=JsonData.Text(w,"key","");var digest=JsonData.Text(w,"digest","");
                if(!Safe(key)||!Safe(digest))throw new InvalidDataException("目录作品编号无效。");
                // The 64 MiB limit applies to the UTF-8 size of the cleaned text.
                var catalog=Clean(JsonData.Get(w,"catalog"));var next=catalog.GetRawText();var nextBytes=Encoding.UTF8.GetByteCount(next);
                if(nextBytes>64*1024*1024)throw new InvalidDataException("单个目录过大。");

                // The pattern matches only key-digest work files, not state.json.
                if(_bytes==0 && Directory.Exists(_folder)) _bytes = Directory.GetFiles(_folder, "*-*.json").Sum(p => new FileInfo(p).Length);
                // Rewriting the same file subtracts its old size. With _bytes 100, old 40 and next
                // 50, the total becomes 110.
                var old=File.Exists(WorkPath(key,digest))?new FileInfo(WorkPath(key,digest)).Length:0;
                // Going over 2 GiB throws. Works earlier in this page are already written and stay
                // on disk.
                if(_bytes-old+nextBytes>2L*1024*1024*1024)throw new InvalidDataException("本机目录达到2GiB上限，已保留现有内容。");
                Atomic(WorkPath(key,digest),next);_bytes=_bytes-old+nextBytes;
                _state.Digests[key]=digest;
                // Related items and every season's episodes are indexed to this work, so Catalog
                // can find the work from any of their Ids.
                foreach(var item in JsonData.Array(catalog,"relatedItems").Concat(JsonData.Array(catalog,"seasons").SelectMany(s=>JsonData.Array(s,"episodes"))))
                { var id=JsonData.Text(item,"Id","");if(id is {Length:>0})_state.ItemWorks[id]=key; }
                foreach(var item in JsonData.Array(catalog,"relatedItems"))
                {
                    var id=JsonData.Text(item,"Id","");
                    var patched=JsonNode.Parse(item.GetRawText())!.AsObject();
                    patched["UserData"]=_state.UserData.TryGetValue(id,out var ud)?JsonNode.Parse(ud.GetRawText()):new JsonObject();
                    // Each related item becomes a home entry. Its libraryID comes from the
                    // catalog's libraryIDs, looked up by the item's Id.
                    _state.Home[id]=JsonSerializer.SerializeToElement(new{libraryID=JsonData.Text(JsonData.Get(catalog,"libraryIDs"),id,""),item=patched});
                }
            }
            // State is saved at most once every 3 seconds. Changes made inside that window stay in
            // memory until a later flush, such as the one in Finish.
            if(DateTime.UtcNow-_lastFlush>TimeSpan.FromSeconds(3))Flush();
        }
    }
    public JsonElement? Catalog(string itemId)
    {
        lock(_gate)
        {
            // Returns null when the item is not indexed or its work no longer has a digest.
            if(!_state.ItemWorks.TryGetValue(itemId,out var key)||!_state.Digests.TryGetValue(key,out var digest))return null;
            try
            {
                var catalog=JsonNode.Parse(File.ReadAllText(WorkPath(key,digest)))!.AsObject();
                // User data is added when the catalog is read, so the stored work files never need
                // rewriting when it changes.
                if(catalog["relatedItems"] is JsonArray related)foreach(var item in related.OfType<JsonObject>())
                {
                    var id=item["Id"]?.ToString();if(id!=null)item["UserData"]=_state.UserData.TryGetValue(id,out var ud)?JsonNode.Parse(ud.GetRawText()):new JsonObject();
                }
                return JsonSerializer.SerializeToElement(catalog);
            }
            catch(Exception ex) when(ex is IOException or JsonException){return null;}
        }
    }
    public (EmbyLibrary[] Libraries, Dictionary<string,(JsonElement Entry,string Work)> Cached,bool Complete) Home()
    {
        lock(_gate)
        {
            // Libraries is wrapped in an object so that JsonData.Array can read it. Missing fields
            // become empty strings.
            var libs=JsonData.Array(JsonSerializer.SerializeToElement(new{libraries=_state.Libraries}),"libraries").Select(l=>new EmbyLibrary(JsonData.Text(l,"id",""),JsonData.Text(l,"name",""),JsonData.Text(l,"collectionType",""))).ToArray();
            // Cached pairs each stored item with its work key, or with an empty key if the item is
            // not indexed.
            return (libs, _state.Home.ToDictionary(p=>p.Key,p=>(JsonData.Get(p.Value,"item"),_state.ItemWorks.GetValueOrDefault(p.Key,""))),_state.Complete);
        }
    }
    public Dictionary<string,string> LibraryMap(){lock(_gate)return _state.Home.ToDictionary(p=>p.Key,p=>JsonData.Text(p.Value,"libraryID",""));}
    /// <summary>
    /// Complete is saved before the cleanup, so the state on disk is already final when files start
    /// being deleted.
    /// </summary>
    public void Finish(){lock(_gate){_state.Complete=true;Flush();
        var files=_state.Digests.Select(p=>Path.GetFileName(WorkPath(p.Key,p.Value))).ToHashSet();
        // Deletes every work file not named by the current Digests, including older digests of
        // keys that are still kept.
        foreach(var f in Directory.GetFiles(_folder,"*-*.json")){if(!files.Contains(Path.GetFileName(f)))File.Delete(f);} }}
}
