/*
 * The task controls of DownloaderClient: pause, resume, recheck, reannounce and delete for a list
 * of task ids, on qBittorrent by info hash and on Transmission by numeric id.
 */
using System.Net;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class DownloaderClient{
    /// <summary>
    /// deleteFiles counts only for "delete". qBittorrent 5 names pause and resume stop and start;
    /// an older server answers 404 to those and gets the old names.
    /// </summary>
    public async Task ControlAsync(DownloaderConfig config,string password,string[] ids,string action,bool deleteFiles,CancellationToken token=default){
        if(ids.Length==0)throw new ArgumentException("未选择任务。");
        if(config.Kind=="qbittorrent"){
            var form=new Dictionary<string,string>{["hashes"]=string.Join('|',ids)};
            if(action=="delete")form["deleteFiles"]=deleteFiles?"true":"false";
            var(path,older)=action switch{"pause"=>("stop","pause"),"resume"=>("start","resume"),"recheck"=>("recheck",""),"reannounce"=>("reannounce",""),"delete"=>("delete",""),_=>throw new ArgumentException("操作无效。")};
            try{await QbAsync(config,password,"/api/v2/torrents/"+path,form,token:token);}
            catch(HttpRequestException error)when(error.StatusCode==HttpStatusCode.NotFound&&older.Length>0){await QbAsync(config,password,"/api/v2/torrents/"+older,form,token:token);}
            return;
        }
        var method=action switch{"pause"=>"torrent-stop","resume"=>"torrent-start","recheck"=>"torrent-verify","reannounce"=>"torrent-reannounce","delete"=>"torrent-remove",_=>throw new ArgumentException("操作无效。")};
        var arguments=new Dictionary<string,object?>{["ids"]=ids.Select(long.Parse).ToArray()};
        if(action=="delete")arguments["delete-local-data"]=deleteFiles;
        await TransmissionAsync(config,password,method,arguments,token);
    }
}
