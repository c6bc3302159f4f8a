/*
 * Talks to a remote qBittorrent or Transmission server over HTTP and turns each user action into
 * the matching web API call. Every public method branches on config.Kind: qBittorrent calls go
 * through QbAsync, which logs in with a cookie, and Transmission calls go through
 * TransmissionAsync, which sends JSON RPC with a session id header. Cookies and session ids are
 * kept per config.Id in two dictionaries on the one shared HttpClient, so a single instance can
 * serve several downloaders at once. Task ids are info hashes for qBittorrent and numeric ids
 * parsed with long.Parse for Transmission.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class DownloaderClient:IDisposable{
    /// <summary>
    /// One client for every configured server, with a 30-second timeout; Dispose releases it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// SID cookie text per config.Id; the presence of a key is what lets LoginQbAsync skip logging
    /// in again.
    /// </summary>
    private readonly Dictionary<string,string> _qbCookies=new();
    /// <summary>
    /// Last X-Transmission-Session-Id seen per config.Id, sent back on every later RPC.
    /// </summary>
    private readonly Dictionary<string,string> _trSessions=new();
    /// <summary>
    /// Lets only one qBittorrent login run at a time, across all configs.
    /// </summary>
    private readonly SemaphoreSlim _loginGate=new(1,1);
    public DownloaderClient(HttpMessageHandler? handler=null){
        // Cookies are off so that the handler never mixes sessions between servers; QbAsync
        // attaches each server's cookie by hand instead. Redirects are off, so a redirect comes
        // back as a non-success status.
        handler??=new HttpClientHandler{UseCookies=false,AllowAutoRedirect=false};
        _http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(30)};
    }
    public static string NormalizeUrl(string input){
        if(!Uri.TryCreate(input.Trim(),UriKind.Absolute,out var uri)||uri.Scheme is not("https" or "http")||uri.UserInfo.Length>0)throw new InvalidOperationException("请输入有效的 http/https 地址，账号和密码请填写到独立字段。");
        return new UriBuilder(uri){Query="",Fragment=""}.Uri.AbsoluteUri.TrimEnd('/');
    }
    public static Uri TransmissionUri(string input){
        var b=new UriBuilder(NormalizeUrl(input));var path=b.Path.TrimEnd('/');
        if(!path.EndsWith("/transmission/rpc",StringComparison.OrdinalIgnoreCase))b.Path=path.EndsWith("/transmission",StringComparison.OrdinalIgnoreCase)?path+"/rpc":path+"/transmission/rpc";
        return b.Uri;
    }
    /// <summary>
    /// Builds a qBittorrent request by appending path, which may carry a query string, to the
    /// normalized base URL. Referer is set to the base URL and Origin to its scheme, host and port,
    /// so both headers name the server's own address.
    /// </summary>
    HttpRequestMessage Request(DownloaderConfig config,string path,HttpMethod method){
        var u=new Uri(NormalizeUrl(config.Url)+path);
        var request=new HttpRequestMessage(method,u){Headers={Referrer=new Uri(NormalizeUrl(config.Url)+"/")}};
        request.Headers.TryAddWithoutValidation("Origin",u.GetLeftPart(UriPartial.Authority));
        request.Headers.UserAgent.ParseAdd("PelleNor/0.5.0");return request;
    }
    async Task LoginQbAsync(DownloaderConfig config,string password,CancellationToken token){
        // The key is checked again after the gate is acquired. Callers that were waiting while
        // another call logged in therefore return at once instead of logging in a second time.
        await _loginGate.WaitAsync(token);
        try{
            if(_qbCookies.ContainsKey(config.Id))return;
            using var request=Request(config,"/api/v2/auth/login",HttpMethod.Post);
            request.Content=new FormUrlEncodedContent(new Dictionary<string,string>{["username"]=config.Username,["password"]=password});
            using var response=await _http.SendAsync(request,token);response.EnsureSuccessStatusCode();
            // A 200 status alone is not taken as success; the body must read "Ok.", ignoring case
            // and surrounding whitespace.
            if(!(await response.Content.ReadAsStringAsync(token)).Trim().Equals("Ok.",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("qBittorrent 登录失败，请检查账号和密码。");
            // Keeps only the name=value part of each Set-Cookie header that starts with SID=,
            // joined with "; ". If no cookie comes back, an empty string is stored, and the server
            // still counts as logged in until a 403 clears it.
            _qbCookies[config.Id]=response.Headers.TryGetValues("Set-Cookie",out var values)?string.Join("; ",values.Select(value=>value.Split(';',2)[0]).Where(value=>value.StartsWith("SID=",StringComparison.Ordinal))):"";
        }finally{_loginGate.Release();}
    }
    /// <summary>
    /// Returns the raw response bytes. Callers either Parse them as JSON or decode them as UTF-8
    /// text. The loop allows one retry after a 403.
    /// </summary>
    internal async Task<byte[]> QbAsync(DownloaderConfig config,string password,string path,Dictionary<string,string>? form=null,byte[]? torrent=null,string fileName="upload.torrent",CancellationToken token=default){
        for(var attempt=0;attempt<2;attempt++){
            await LoginQbAsync(config,password,token);
            // Any form or file makes the request a POST; a bare path is a GET.
            using var request=Request(config,path,form is null&&torrent is null?HttpMethod.Get:HttpMethod.Post);
            request.Headers.TryAddWithoutValidation("Cookie",_qbCookies.GetValueOrDefault(config.Id,""));
            if(torrent is not null){
                // When a file is given, it goes in a multipart part named "torrents". Any form
                // fields travel as extra parts of the same body, not as URL-encoded content.
                var content=new MultipartFormDataContent();
                var payload=new ByteArrayContent(torrent);payload.Headers.ContentType=new MediaTypeHeaderValue("application/x-bittorrent");
                // Double quotes are replaced because the file name is written inside the quoted
                // filename parameter of the part header.
                content.Add(payload,"torrents",fileName.Replace('"','_'));
                foreach(var item in form??new())content.Add(new StringContent(item.Value),item.Key);
                request.Content=content;
            }
            else if(form is not null)request.Content=new FormUrlEncodedContent(form);
            using var response=await _http.SendAsync(request,token);
            // A 403 on the first try drops the stored cookie, so the next pass through
            // LoginQbAsync logs in fresh. A 403 on the second try reaches EnsureSuccessStatusCode
            // and throws HttpRequestException.
            if(response.StatusCode==HttpStatusCode.Forbidden&&attempt==0){_qbCookies.Remove(config.Id);continue;}
            response.EnsureSuccessStatusCode();return await response.Content.ReadAsByteArrayAsync(token);
        }
        throw new InvalidOperationException("qBittorrent 身份验证失败。");
    }
    /// <summary>
    /// Sends one RPC and returns a clone of its "arguments" object. It throws
    /// InvalidOperationException when "result" is anything other than "success".
    /// </summary>
    internal async Task<JsonElement> TransmissionAsync(DownloaderConfig config,string password,string method,object? arguments=null,CancellationToken token=default){
        for(var attempt=0;attempt<2;attempt++){
            using var request=new HttpRequestMessage(HttpMethod.Post,TransmissionUri(config.Url));
            // The body has the form {"method":...,"arguments":{...}}. A null arguments value is
            // sent as an empty object, never as null.
            request.Content=new StringContent(JsonSerializer.Serialize(new{method,arguments=arguments??new{}}),Encoding.UTF8,"application/json");
            // Basic auth is added only when a username or password exists. For user "a" and
            // password "b", the header is the base64 of "a:b".
            if(config.Username.Length>0||password.Length>0)request.Headers.Authorization=new AuthenticationHeaderValue("Basic",Convert.ToBase64String(Encoding.UTF8.GetBytes(config.Username+":"+password)));
            if(_trSessions.TryGetValue(config.Id,out var id))request.Headers.TryAddWithoutValidation("X-Transmission-Session-Id",id);
            using var response=await _http.SendAsync(request,token);
            // A 409 response carries the session id the server expects. It is stored, and the
            // request is resent once with that id; a second 409 throws from
            // EnsureSuccessStatusCode.
            if(response.StatusCode==HttpStatusCode.Conflict&&attempt==0&&response.Headers.TryGetValues("X-Transmission-Session-Id",out var values)){_trSessions[config.Id]=values.First();continue;}
            response.EnsureSuccessStatusCode();using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            if(JsonData.Text(document.RootElement,"result")!="success")throw new InvalidOperationException("Transmission 未接受请求，请检查任务和权限。");
            // Clone keeps the element valid after the using block disposes the document.
            return JsonData.Get(document.RootElement,"arguments").Clone();
        }
        throw new InvalidOperationException("Transmission 会话校验失败。");
    }
    /// <summary>
    /// Clones the root element so that the returned JSON outlives the disposed document.
    /// </summary>
    internal static JsonElement Parse(byte[] data){using var document=JsonDocument.Parse(data);return document.RootElement.Clone();}
    /// <summary>
    /// Makes the next call for this config log in to qBittorrent again, or get a new Transmission
    /// session id.
    /// </summary>
    public void ForgetSession(DownloaderConfig config){_qbCookies.Remove(config.Id);_trSessions.Remove(config.Id);}
    public void Dispose(){_http.Dispose();_loginGate.Dispose();}
    /// <summary>
    /// Each returned string spans three lines: the URL, then status and counts, then the tracker's
    /// message. For Transmission, only the first torrent in the reply is read.
    /// </summary>
    public async Task<IReadOnlyList<string>> TrackerDetailsAsync(DownloaderConfig config,string password,string id,CancellationToken token=default){
        if(config.Kind=="qbittorrent")return Parse(await QbAsync(config,password,"/api/v2/torrents/trackers?hash="+Uri.EscapeDataString(id),token:token)).Items().Select(t=>$"{t.Text("url")}\n状态 {t.Number("status")} · 做种 {t.Number("num_seeds")} · 下载 {t.Number("num_leeches")}\n{t.Text("msg")}").ToArray();
        var document=await TransmissionAsync(config,password,"torrent-get",new{ids=new[]{long.Parse(id)},fields=new[]{"trackerStats"}},token);
        return JsonData.Array(JsonData.Array(document,"torrents").FirstOrDefault(),"trackerStats").Select(t=>$"{t.Text("announce")}\n做种 {t.Number("seederCount")} · 下载 {t.Number("leecherCount")}\n{t.Text("lastAnnounceResult")}").ToArray();
    }
    public async Task<IReadOnlyList<string>> PeerDetailsAsync(DownloaderConfig config,string password,string id,CancellationToken token=default){
        if(config.Kind=="qbittorrent"){
            // rid=0 asks for the full peer list instead of changes since an earlier response.
            var peers=JsonData.Get(Parse(await QbAsync(config,password,"/api/v2/sync/torrentPeers?hash="+Uri.EscapeDataString(id)+"&rid=0",token:token)),"peers");
            // Peers come back as an object keyed per peer, so any other JSON kind yields an empty
            // list. Progress is a fraction, so 0.456 is shown as "45.6%".
            return peers.ValueKind!=JsonValueKind.Object?[]:peers.EnumerateObject().Select(p=>$"{p.Value.Text("ip")}:{p.Value.Number("port")} · {p.Value.Text("country")} · {p.Value.Text("client")}\n{p.Value.Decimal("progress")*100:0.0}% · ↓ {DownloadFormat.Bytes(p.Value.Number("dl_speed"))}/s · ↑ {DownloadFormat.Bytes(p.Value.Number("up_speed"))}/s").ToArray();
        }
        var document=await TransmissionAsync(config,password,"torrent-get",new{ids=new[]{long.Parse(id)},fields=new[]{"peers"}},token);
        return JsonData.Array(JsonData.Array(document,"torrents").FirstOrDefault(),"peers").Select<System.Text.Json.JsonElement,string>(p=>$"{p.Text("address")}:{p.Number("port")} · {p.Text("clientName")}\n{p.Decimal("progress")*100:0.0}% · ↓ {DownloadFormat.Bytes(p.Number("rateToClient"))}/s · ↑ {DownloadFormat.Bytes(p.Number("rateToPeer"))}/s").ToArray();
    }
    public async Task EditTaskAsync(DownloaderConfig config,string password,string id,string operation,string value,CancellationToken token=default){
        if(config.Kind=="qbittorrent"){
            // Maps each operation to its endpoint and value field. "tags" calls addTags, so
            // existing tags stay.
            var(method,field)=operation switch{"rename"=>("rename","name"),"location"=>("setLocation","location"),"category"=>("setCategory","category"),"tags"=>("addTags","tags"),_=>throw new ArgumentException("操作无效。")};
            // Creates the category before assigning it. A 409 from createCategory is swallowed so
            // that an existing category does not stop the assignment.
            if(operation=="category"&&value.Length>0)try{await QbAsync(config,password,"/api/v2/torrents/createCategory",new(){["category"]=value},token:token);}catch(HttpRequestException ex)when(ex.StatusCode==HttpStatusCode.Conflict){}
            // setLocation, setCategory and addTags take "hashes", but rename takes the single
            // "hash".
            var form=new Dictionary<string,string>{[operation=="rename"?"hash":"hashes"]=id,[field]=value};
            await QbAsync(config,password,$"/api/v2/torrents/{method}",form,token:token);return;
        }
        // With move set to true, Transmission moves the existing data to the new folder, not just
        // the recorded path.
        if(operation=="location")await TransmissionAsync(config,password,"torrent-set-location",new{ids=new[]{long.Parse(id)},location=value,move=true},token);
        else if(operation is "tags" or "category")await TransmissionAsync(config,password,"torrent-set",new{ids=new[]{long.Parse(id)},labels=value.Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)},token);
        else throw new InvalidOperationException("Transmission 整个任务的重命名不受此界面支持。");
    }
    public async Task<IReadOnlyList<TorrentFileItem>> FilesAsync(DownloaderConfig config,string password,string id,CancellationToken token=default){
        // The array position i is passed along with the "index" field. Priorities keep
        // qBittorrent's own numbers.
        if(config.Kind=="qbittorrent")return Parse(await QbAsync(config,password,"/api/v2/torrents/files?hash="+Uri.EscapeDataString(id),token:token)).Items().Select((f,i)=>new TorrentFileItem((int)f.Number("index",i),f.Text("name"),f.Number("size"),f.Decimal("progress"),(int)f.Number("priority"))).ToArray();
        var document=await TransmissionAsync(config,password,"torrent-get",new{ids=new[]{long.Parse(id)},fields=new[]{"id","files","fileStats"}},token);
        var torrent=JsonData.Array(document,"torrents").FirstOrDefault();var stats=JsonData.Array(torrent,"fileStats");
        // files and fileStats are parallel arrays matched by position; a missing stats entry
        // becomes a default element. An unwanted file maps to 0, Transmission priority 1 (high)
        // maps to 6, and any other priority maps to 1, so the values match the qBittorrent scale.
        return JsonData.Array(torrent,"files").Select((f,i)=>{var s=i<stats.Length?stats[i]:default;var length=f.Number("length");var priority=!s.Flag("wanted",true)?0:s.Number("priority") switch{-1=>1,1=>6,_=>1};
            // Progress is bytesCompleted divided by length, so 250 of 1000 gives 0.25. A
            // zero-length file reports 0 to avoid dividing by zero.
            return new TorrentFileItem(i,f.Text("name"),length,length==0?0:(double)f.Number("bytesCompleted")/length,priority);}).ToArray();
    }
    public async Task FilePriorityAsync(DownloaderConfig config,string password,string id,int[] indices,int priority,CancellationToken token=default){
        // Only the qBittorrent priority values 0, 1, 6 and 7 are accepted, and only with at least
        // one non-negative index.
        if(indices.Length==0||indices.Any(i=>i<0)||priority is not(0 or 1 or 6 or 7))throw new ArgumentException("文件选择或优先级无效。");
        if(config.Kind=="qbittorrent"){
            // Several file indices are joined with '|', so [2,5] is sent as "2|5".
            await QbAsync(config,password,"/api/v2/torrents/filePrio",new(){["hash"]=id,["id"]=string.Join('|',indices),["priority"]=priority.ToString()},token:token);return;
        }
        var fields=new Dictionary<string,object?>{["ids"]=new[]{long.Parse(id)}};
        // Priority 0 marks the files unwanted. Any other value marks them wanted and adds a
        // priority: 1 sets normal, while 6 and 7 both set high. For example, [2,5] at 7 sends
        // files-wanted and priority-high, each with [2,5].
        fields[priority==0?"files-unwanted":"files-wanted"]=indices;
        if(priority>0)fields[priority>=6?"priority-high":"priority-normal"]=indices;
        await TransmissionAsync(config,password,"torrent-set",fields,token);
    }
    public async Task SetLimitsAsync(DownloaderConfig config,string password,string[] ids,long downloadKiB,long uploadKiB,CancellationToken token=default){
        // The upper bound of int.MaxValue KiB keeps the qBittorrent conversion below, which
        // multiplies by 1024, inside a long.
        if(ids.Length==0||downloadKiB<0||uploadKiB<0||downloadKiB>int.MaxValue||uploadKiB>int.MaxValue)throw new ArgumentException("速度限制无效。");
        if(config.Kind=="qbittorrent"){
            // qBittorrent takes bytes per second, and 0 KiB becomes -1 (no limit); 512 KiB is sent
            // as 524288. Download and upload are two separate requests, so if the second fails,
            // the first one is already applied.
            await QbAsync(config,password,"/api/v2/torrents/setDownloadLimit",new(){["hashes"]=string.Join('|',ids),["limit"]=(downloadKiB>0?downloadKiB*1024:-1).ToString()},token:token);
            await QbAsync(config,password,"/api/v2/torrents/setUploadLimit",new(){["hashes"]=string.Join('|',ids),["limit"]=(uploadKiB>0?uploadKiB*1024:-1).ToString()},token:token);return;
        }
        // Transmission takes KiB directly. A zero limit turns the matching Limited flag off
        // instead of setting a zero cap.
        await TransmissionAsync(config,password,"torrent-set",new Dictionary<string,object?>{["ids"]=ids.Select(long.Parse).ToArray(),["downloadLimited"]=downloadKiB>0,["downloadLimit"]=downloadKiB,["uploadLimited"]=uploadKiB>0,["uploadLimit"]=uploadKiB},token);
    }
    /// <summary>
    /// Makes about eight sequential requests for one torrent. Each one can trigger its own re-login
    /// after a 403.
    /// </summary>
    public async Task<QBDetails> QbDetailsAsync(DownloaderConfig config,string password,DownloadTaskItem task,CancellationToken token=default){
        if(config.Kind!="qbittorrent")throw new InvalidOperationException("此高级详情仅适用于 qBittorrent。");
        var hash=Uri.EscapeDataString(task.Id);
        async Task<JsonElement> GetJsonAsync(string path)=>Parse(await QbAsync(config,password,"/api/v2/"+path,token:token));
        // The torrent is fetched again instead of trusting the passed task, which is then replaced
        // with the fresh copy. A torrent that has been removed meanwhile throws.
        var info=await GetJsonAsync("torrents/info?hashes="+hash);var torrent=info.Items().FirstOrDefault();
        if(torrent.ValueKind!=JsonValueKind.Object)throw new InvalidOperationException("对应种子已不存在。");
        task=DownloaderTaskParser.Qb(torrent);var props=await GetJsonAsync("torrents/properties?hash="+hash);var files=await FilesAsync(config,password,task.Id,token);
        // Drops tracker entries whose url does not parse as an absolute http, https or udp URI.
        var trackers=(await GetJsonAsync("torrents/trackers?hash="+hash)).Items().Where(t=>Uri.TryCreate(t.Text("url"),UriKind.Absolute,out var u)&&u.Scheme is "https" or "http" or "udp").Select(t=>new QBTracker(t.Text("url"),(int)t.Number("status"),t.Text("msg"),t.Number("num_seeds"),t.Number("num_peers"),t.Number("num_leeches"))).ToArray();
        var peersObject=JsonData.Get(await GetJsonAsync("sync/torrentPeers?hash="+hash+"&rid=0"),"peers");
        // The peer's key becomes its name, peers are sorted fastest download first, and a
        // non-object reply gives an empty array.
        var peers=peersObject.ValueKind==JsonValueKind.Object?peersObject.EnumerateObject().Select(p=>new QBPeer(p.Name,p.Value.Text("client","未知客户端"),p.Value.Decimal("progress"),p.Value.Number("dl_speed"),p.Value.Number("up_speed"),p.Value.Text("flags"))).OrderByDescending(p=>p.DownloadSpeed).ToArray():System.Array.Empty<QBPeer>();
        var categoriesElement=await GetJsonAsync("torrents/categories");var categories=categoriesElement.ValueKind==JsonValueKind.Object?categoriesElement.EnumerateObject().Select(p=>p.Name).Order().ToArray():System.Array.Empty<string>();
        var tags=(await GetJsonAsync("torrents/tags")).Items().Where(t=>t.ValueKind==JsonValueKind.String).Select(t=>t.GetString()!).Order().ToArray();
        // The path choices are, in order: the task's save path, the default save path, the temp
        // path, then the scan folders. Blank entries and repeats are removed when the result is
        // built.
        var preferences=await GetJsonAsync("app/preferences");var paths=new List<string>{task.SavePath,preferences.Text("save_path"),preferences.Text("temp_path")};
        var scans=JsonData.Get(preferences,"scan_dirs");if(scans.ValueKind==JsonValueKind.Object)paths.AddRange(scans.EnumerateObject().Select(p=>p.Name));
        // Each sharing-limit and speed value is read from the torrent with a second argument taken
        // from an alternate field, or -2. For example, ratio_limit is read with the max_ratio
        // value, which is itself read with -2.
        var advanced=new QBProperties(task.SavePath,props.Number("piece_size"),props.Number("pieces_have"),props.Number("pieces_num"),props.Number("nb_connections"),props.Number("nb_connections_limit"),torrent.Decimal("ratio_limit",torrent.Decimal("max_ratio",-2)),torrent.Number("seeding_time_limit",torrent.Number("max_seeding_time",-2)),torrent.Number("inactive_seeding_time_limit",-2),torrent.Number("dl_limit",props.Number("dl_limit")),torrent.Number("up_limit",props.Number("up_limit")),torrent.Flag("auto_tmm"),torrent.Flag("force_start"),torrent.Flag("seq_dl"),torrent.Flag("f_l_piece_prio"),torrent.Flag("super_seeding"),torrent.Number("priority",-1),torrent.Text("magnet_uri"),props.Text("comment"));
        return new(task,advanced,files,trackers,peers,paths.Where(p=>!string.IsNullOrWhiteSpace(p)).Distinct().ToArray(),categories,tags);
    }
    /// <summary>
    /// Returns the .torrent file bytes without parsing them.
    /// </summary>
    public Task<byte[]> QbExportAsync(DownloaderConfig config,string password,string hash,CancellationToken token=default)=>QbAsync(config,password,"/api/v2/torrents/export?hash="+Uri.EscapeDataString(hash),token:token);
    public async Task QbTrackerAsync(DownloaderConfig config,string password,string hash,string action,string url,string replacement="",CancellationToken token=default){
        var fields=new Dictionary<string,string>{["hash"]=hash};
        var method=action switch{"add"=>"addTrackers","edit"=>"editTracker","remove"=>"removeTrackers",_=>throw new ArgumentException("Tracker 操作无效。")};
        // An edit sends the old URL under both url and origUrl, with the replacement as newUrl.
        // Add and remove send only urls.
        if(action=="edit"){fields["url"]=url;fields["origUrl"]=url;fields["newUrl"]=replacement;}else fields["urls"]=url;
        await QbAsync(config,password,"/api/v2/torrents/"+method,fields,token:token);
    }
    public async Task QbOptionAsync(DownloaderConfig config,string password,string hash,string option,bool enabled,CancellationToken token=default){
        // sequential and firstlast call toggle endpoints, which take no value, so enabled is
        // ignored for them. Callers must call them only when the current state differs from the
        // wanted one.
        var method=option switch{"auto"=>"setAutoManagement","force"=>"setForceStart","sequential"=>"toggleSequentialDownload","firstlast"=>"toggleFirstLastPiecePrio","super"=>"setSuperSeeding",_=>throw new ArgumentException("种子选项无效。")};
        var fields=new Dictionary<string,string>{["hashes"]=hash};if(option=="auto")fields["enable"]=enabled?"true":"false";else if(option is "force" or "super")fields["value"]=enabled?"true":"false";
        await QbAsync(config,password,"/api/v2/torrents/"+method,fields,token:token);
    }
    public async Task QbShareLimitsAsync(DownloaderConfig config,string password,string hash,double ratio,long minutes,long inactiveMinutes,CancellationToken token=default){
        // Ratio must be finite and either non-negative or exactly -1 or -2. Both minute values may
        // be any number from -2 upward.
        if(!double.IsFinite(ratio)||ratio<0&&ratio is not(-1 or -2)||minutes<-2||inactiveMinutes<-2)throw new ArgumentException("分享限制请输入非负数、-1 或 -2。");
        // The invariant culture makes a ratio of 1.5 go out as "1.5" even under cultures that use
        // a decimal comma.
        await QbAsync(config,password,"/api/v2/torrents/setShareLimits",new(){["hashes"]=hash,["ratioLimit"]=ratio.ToString(System.Globalization.CultureInfo.InvariantCulture),["seedingTimeLimit"]=minutes.ToString(),["inactiveSeedingTimeLimit"]=inactiveMinutes.ToString()},token:token);
    }
    public async Task QbQueueAsync(DownloaderConfig config,string password,string hash,string action,CancellationToken token=default){
        // The action is used as the endpoint name, so only these two values are allowed through.
        if(action is not("topPrio" or "bottomPrio"))throw new ArgumentException("队列操作无效。");
        await QbAsync(config,password,"/api/v2/torrents/"+action,new(){["hashes"]=hash},token:token);
    }
    public async Task ReplaceTagsAsync(DownloaderConfig config,string password,string[] ids,string oldTags,string tags,CancellationToken token=default){
        // Transmission has no separate remove step: each id gets its label list replaced through
        // EditTaskAsync, one request per task.
        if(config.Kind!="qbittorrent"){foreach(var id in ids)await EditTaskAsync(config,password,id,"tags",tags,token);return;}
        // Old tags are removed before new ones are added, so a tag in both lists survives. For
        // example, going from "a,b" to "b,c" leaves b and c.
        if(oldTags.Length>0)await QbAsync(config,password,"/api/v2/torrents/removeTags",new(){["hashes"]=string.Join('|',ids),["tags"]=oldTags},token:token);
        if(tags.Length>0)await QbAsync(config,password,"/api/v2/torrents/addTags",new(){["hashes"]=string.Join('|',ids),["tags"]=tags},token:token);
    }
    public async Task DeleteSelectedAsync(DownloaderConfig config,string password,DownloadTaskItem[] tasks,DownloaderDeleteOptions options,CancellationToken token=default){
        // DeletePlan splits the tasks into two groups. keep is sent with the delete flag false and
        // delete with it true, and an empty plan throws.
        var (keep,delete)=DownloaderTaskPolicy.DeletePlan(tasks,options);var all=keep.Concat(delete).ToArray();
        if(all.Length==0)throw new InvalidOperationException("未选择需要删除的任务（默认保留辅种）。");
        if(options.Reannounce){
            // Reannounce runs first, while the tasks still exist, and is best effort: only
            // HttpRequestException is swallowed.
            try{await ControlAsync(config,password,all,"reannounce",false,token);}catch(HttpRequestException){}
        }
        if(keep.Length>0)await ControlAsync(config,password,keep,"delete",false,token);
        if(delete.Length>0)await ControlAsync(config,password,delete,"delete",true,token);
    }
    public async Task<DownloaderSnapshot> RefreshAsync(DownloaderConfig config,string password,CancellationToken token=default){
        if(config.Kind=="qbittorrent"){
            // Tasks are requested newest first. All five qBittorrent requests run one after
            // another.
            var torrents=Parse(await QbAsync(config,password,"/api/v2/torrents/info?sort=added_on&reverse=true",token:token));
            var info=Parse(await QbAsync(config,password,"/api/v2/transfer/info",token:token));
            var main=Parse(await QbAsync(config,password,"/api/v2/sync/maindata?rid=0",token:token));
            var state=JsonData.Get(main,"server_state");
            var preferences=Parse(await QbAsync(config,password,"/api/v2/app/preferences",token:token));
            // The version endpoint returns plain text, so it is decoded as UTF-8 instead of
            // parsed. Free space is read with -1 as its second argument, and all-time totals are
            // read with the alternate spelling of each field.
            return new(Encoding.UTF8.GetString(await QbAsync(config,password,"/api/v2/app/version",token:token)),info.Number("dl_info_speed"),info.Number("up_info_speed"),state.Number("free_space_on_disk",-1),preferences.Text("save_path"),torrents.Items().Select(DownloaderTaskParser.Qb).ToArray(),state.Number("alltime_dl",state.Number("all_time_dl")),state.Number("alltime_ul",state.Number("all_time_ul")),info.Number("dl_rate_limit"),info.Number("up_rate_limit"),info.Number("dl_info_data"),info.Number("up_info_data"));
        }
        var session=await TransmissionAsync(config,password,"session-get",token:token);
        var stats=await TransmissionAsync(config,password,"session-stats",token:token);
        // Only the fields that DownloaderTaskParser.Transmission reads need to be requested. The
        // list is split on single spaces.
        const string fields="id name status percentDone totalSize downloadedEver uploadedEver rateDownload rateUpload uploadRatio downloadDir labels addedDate eta error errorString trackerStats leftUntilDone peersSendingToUs peersGettingFromUs";
        var tasks=await TransmissionAsync(config,password,"torrent-get",new{fields=fields.Split(' ')},token);
        var free=-1L;var save=JsonData.Text(session,"download-dir");
        // Free space is asked for only when a download folder is known. A transport error or a
        // non-success reply leaves it at -1 instead of failing the refresh.
        if(save.Length>0)try{var r=await TransmissionAsync(config,password,"free-space",new{path=save},token);free=JsonData.Number(r,"size-bytes");}catch(HttpRequestException){}catch(InvalidOperationException){}
        var cumulative=JsonData.Get(stats,"cumulative-stats");
        // Session speed limits are in KiB and count only when their enabled flag is true, so 100
        // becomes 102400 bytes per second and a disabled limit becomes 0.
        return new(JsonData.Text(session,"version"),JsonData.Number(stats,"downloadSpeed"),JsonData.Number(stats,"uploadSpeed"),free,save,JsonData.Array(tasks,"torrents").Select(DownloaderTaskParser.Transmission).ToArray(),JsonData.Number(cumulative,"downloadedBytes"),JsonData.Number(cumulative,"uploadedBytes"),JsonData.Get(session,"speed-limit-down-enabled").ValueKind==JsonValueKind.True?JsonData.Number(session,"speed-limit-down")*1024:0,JsonData.Get(session,"speed-limit-up-enabled").ValueKind==JsonValueKind.True?JsonData.Number(session,"speed-limit-up")*1024:0,JsonData.Number(JsonData.Get(stats,"current-stats"),"downloadedBytes"),JsonData.Number(JsonData.Get(stats,"current-stats"),"uploadedBytes"));
    }
    public async Task AddAsync(DownloaderConfig config,string password,string url,byte[]? torrent,string fileName,string savePath,bool paused,string category="",string tags="",CancellationToken token=default,long downloadKiB=0,long uploadKiB=0){
        if(downloadKiB<0||uploadKiB<0||downloadKiB>int.MaxValue||uploadKiB>int.MaxValue)throw new ArgumentException("速度限制无效。");
        // Without a file, url must be an absolute magnet, http or https URI.
        if(torrent is null&&(!Uri.TryCreate(url,UriKind.Absolute,out var magnet)||magnet.Scheme is not("magnet" or "http" or "https")))throw new InvalidOperationException("请输入磁力/种子链接，或选择种子文件。");
        if(config.Kind=="qbittorrent"){
            // The paused state is sent under both "paused" and "stopped", so either parameter name
            // is covered.
            var form=new Dictionary<string,string>{["savepath"]=savePath,["paused"]=paused?"true":"false",["stopped"]=paused?"true":"false",["category"]=category,["tags"]=tags};
            form["dlLimit"]=(downloadKiB>0?downloadKiB*1024:-1).ToString();form["upLimit"]=(uploadKiB>0?uploadKiB*1024:-1).ToString();
            // With a file, the form fields ride as multipart parts beside it and urls is left out.
            if(torrent is null)form["urls"]=url;
            var response=Encoding.UTF8.GetString(await QbAsync(config,password,"/api/v2/torrents/add",form,torrent,fileName,token));
            if(!response.Trim().Equals("Ok.",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("qBittorrent 没有接受种子，请检查种子和下载路径。");
            return;
        }
        var fields=new Dictionary<string,object?>{["paused"]=paused};if(savePath.Length>0)fields["download-dir"]=savePath;
        // A link goes in filename and file bytes go base64-encoded in metainfo; only one of the
        // two is ever sent.
        fields[torrent is null?"filename":"metainfo"]=torrent is null?url:Convert.ToBase64String(torrent);
        // Category and tags are merged into one label list without repeats. For example, "movies"
        // plus "hd, movies" gives ["movies","hd"].
        var labels=(category+","+tags).Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Distinct().ToArray();
        if(labels.Length>0)fields["labels"]=labels;
        var reply=await TransmissionAsync(config,password,"torrent-add",fields,token);
        // A torrent that is already present is reported as torrent-duplicate, so its id is still
        // found.
        var added=JsonData.Get(reply,"torrent-added");if(added.ValueKind==JsonValueKind.Undefined)added=JsonData.Get(reply,"torrent-duplicate");
        // Transmission's add call takes no limits here, so limits are applied by a second request
        // that uses the returned id.
        if(downloadKiB>0||uploadKiB>0)await SetLimitsAsync(config,password,new[]{JsonData.Number(added,"id").ToString()},downloadKiB,uploadKiB,token);
    }
}
