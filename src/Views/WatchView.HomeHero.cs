/*
 * Runs home-screen self-checks and keeps the home lists (favourites, continue watching, recent and
 * updates) in step with the current session. The two inspection methods render the whole view to
 * PNG files under the local application data folder. InspectHeroAsync first serves generated JPEG
 * artwork from a loopback HTTP listener and takes an artwork cache through portrait rejection,
 * saving to disk, offline restore and per-user isolation, then loads the restored images into the
 * carousel and checks the toolbar at two scroll offsets. The refresh paths capture the session
 * before each await and drop results if _session has changed since. Multi-server mode sends each
 * path to separate presentation code.
 */
using System.IO;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    public async Task InspectHeroLiveAsync()
    {
        // The restore task is created only once and then shared, so repeated inspections await the
        // same restore. Scrolling to the top makes the capture show the hero before any scroll.
        await (_restoreTask ??= RestoreEmbyAsync()); BrowserScroll.ScrollToVerticalOffset(0);
        // The delay and UpdateLayout let the scroll and pending layout settle before the view is
        // rendered at its actual size at 96 DPI.
        await Task.Delay(500); UpdateLayout(); var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelleNor","hero-validation"); Directory.CreateDirectory(dir); var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32); bitmap.Render(this); var pngEncoder=new PngBitmapEncoder(); pngEncoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The list of categories holds only library names that contain the fixed substring.
        // live.png and live.json are overwritten on each run.
        using(var file=File.Create(Path.Combine(dir,"live.png"))) pngEncoder.Save(file); await File.WriteAllTextAsync(Path.Combine(dir,"live.json"),JsonSerializer.Serialize(new{heroCount=_heroCount,resumeCount=_resumeItems.Count,favoritesCount=_favorites.Count,categories=_libraries.Where(l=>l.Name.Contains("纯净")).Select(l=>l.Name).ToArray()}));
    }
    public async Task InspectHeroAsync()
    {
        await (_restoreTask ??= RestoreEmbyAsync()); var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelleNor","hero-validation"); Directory.CreateDirectory(root);
        try
        {
            // Binding a TcpListener to port 0 makes the system pick a free loopback port. That
            // listener is then stopped so the HttpListener can take the same port.
            var probe=new TcpListener(IPAddress.Loopback,0); probe.Start(); var freePort=((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); using var listener=new HttpListener(); listener.Prefixes.Add($"http://127.0.0.1:{freePort}/");
            // The landscape fixture is 1200x600 (2:1) and the portrait fixture is 300x600 (1:2),
            // so the cache's orientation check has one image of each kind.
            listener.Start(); var landscape=FixtureArtwork(1200,600); var portrait=FixtureArtwork(300,600);
            // Any URL containing "portrait" gets the portrait bytes and every other URL gets the
            // landscape bytes. Stopping the listener makes GetContextAsync throw, and the catch
            // ends the loop, so awaiting serve finishes after Stop.
            var serve=Task.Run(async()=>{try{while(listener.IsListening){var context=await listener.GetContextAsync(); var bytes=context.Request.RawUrl!.Contains("portrait")?portrait:landscape; context.Response.ContentType="image/jpeg";context.Response.ContentLength64=bytes.Length;await context.Response.OutputStream.WriteAsync(bytes);context.Response.Close();}}catch(Exception){}});
            var session=new EmbySession($"http://127.0.0.1:{freePort}","local-fixture","inspection","inspection","test");
            var item=new EmbyItem("fixture","本地布局验证 · 横向大海报","Series","验证轮播标点、固定操作区、滚动融合与缓存恢复。此图片为布局样例。","", "", "",2026,0,0,0,false,false,false,false,null){BackdropUrl=session.ServerUrl+"/landscape.jpg"};
            // The check passes only if the cache returns null for the portrait image.
            var cache=new WatchArtworkCache(session); if(await cache.LandscapeAsync(item with{BackdropUrl=session.ServerUrl+"/portrait.jpg"},false)!=null) throw new Exception("Portrait entered hero");
            // The listener is stopped right after saving, so every later load can only come from
            // disk.
            if(await cache.LandscapeAsync(item,false)==null) throw new Exception("Landscape rejected"); await cache.SaveAsync([item]); listener.Stop(); await serve;
            // A fresh cache for the same session must restore exactly one entry and still produce
            // the landscape image with no server running.
            var restored=new WatchArtworkCache(session); if(restored.Restore().Count!=1||await restored.LandscapeAsync(item,false)==null) throw new Exception("Offline disk restore failed");
            // The same session with a different UserId must restore nothing, which shows the saved
            // cache is kept apart per user.
            if(new WatchArtworkCache(session with{UserId="other"}).Restore().Count!=0) throw new Exception("Account cache isolation failed");
            // The second carousel item reuses the same image under a different Id and Name, so the
            // carousel has two entries.
            _session=_heroSession=session;_artworkCache=restored;HomeHero.SetItems([(item,await restored.LandscapeAsync(item,false)),(item with{Id="fixture2",Name="第二张海报"},await restored.LandscapeAsync(item,false))]);_heroCount=2;
            LibraryHomePanel.Visibility=Visibility.Visible;LoginCard.Visibility=DisconnectedCard.Visibility=Visibility.Collapsed;BrowserPanel.Visibility=Visibility.Visible;DetailPanel.Visibility=PlayerPanel.Visibility=Visibility.Collapsed;UpdateHeroLayout();
            // Offset 0 checks the initial state. Offset 120 is past the 80 threshold that the
            // hit-test check uses.
            foreach(var offset in new double[]{0,120})
            {
                BrowserScroll.ScrollToVerticalOffset(offset); await Task.Delay(400); UpdateLayout();
                // At the top, the toolbar must be fully opaque and the hero background fully
                // transparent.
                if(offset==0 && (WatchToolbar.Opacity!=1||HeroBackground.Opacity!=0)) throw new Exception("Initial hero transparency");
                if(offset>80 && WatchToolbar.IsHitTestVisible) throw new Exception("Hidden toolbar intercepts clicks");
                var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(this);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // The loop writes hero-0.png and hero-120.png.
                using var file=File.Create(Path.Combine(root,$"hero-{offset}.png"));encoder.Save(file);
            }
            // This line is reached only when every check above has passed without throwing, so all
            // the flags are written as true.
            await File.WriteAllTextAsync(Path.Combine(root,"result.json"),JsonSerializer.Serialize(new{passed=true,portraitRejected=true,offlineRestored=true,accountIsolated=true,toolbarClickThrough=true}));
        }
        catch(Exception error){await File.WriteAllTextAsync(Path.Combine(root,"result.json"),JsonSerializer.Serialize(new{passed=false,error=error.ToString()}));}
    }
    /// <summary>
    /// Draws a 25-degree gradient from DarkSlateBlue to Teal on a DrawingVisual, renders it at the
    /// requested size and returns the JPEG-encoded bytes.
    /// </summary>
    private static byte[] FixtureArtwork(int width,int height)
    {
        var visual=new DrawingVisual();using(var context=visual.RenderOpen()) context.DrawRectangle(new LinearGradientBrush(Colors.DarkSlateBlue,Colors.Teal,25),null,new Rect(0,0,width,height));
        var bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);var encoder=new JpegBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream=new MemoryStream();encoder.Save(stream);return stream.ToArray();
    }
    private async Task RefreshFavoritesAsync(CancellationToken token=default)
    {
        // A null session means there is nothing to load, and the method returns without changing
        // the UI.
        var session=_session;if(session==null)return;
        try
        {
            // If the session changed during the request, the results are thrown away.
            // _builtInFavorites is updated in both single-server and multi-server mode.
            var favorites=await _emby.GetFavoritesAsync(session,token);if(_session!=session)return;_builtInFavorites=favorites;
            if(MultiEmbyEnabled)
            {
                // Only an existing main feed gets its favourites replaced with tagged copies.
                // ApplyMultiEmbyPresentation runs even when there is no feed.
                if(_mainEmbyFeed is {} feed)_mainEmbyFeed=feed with{Favorites=favorites.Select(item=>EmbyMultiServer.Tag(item,"obvirel","ObviRel")).ToArray()};
                ApplyMultiEmbyPresentation();return;
            }
            // Grouping is passed default instead of the caller's token, so it cannot be cancelled
            // partway through.
            _favorites.Clear();foreach(var entry in await EmbyDerivedCache.GroupAsync(session,favorites,"favorites",default))_favorites.Add(entry);
            FavoritesStatusText.Text=_favorites.Count==0?"暂无收藏，在影片详情页点“收藏”即可添加。":"";FavoritesCountText.Text=$"{_favorites.Count} 部";
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested){}
        catch(Exception error){FavoritesStatusText.Text="收藏读取失败："+error.Message;}
    }
    /// <summary>
    /// Only a positive time with a recorded start, and a resume session that is still current for
    /// its owner, updates the continue-watching list.
    /// </summary>
    private void UpdateHomePlayback(EmbyItem item,double time)
    {
        if(time<=0||_resumePlayedAt<=0||_resumePlaybackSession is not {} session||!ResumeCurrent(session,_resumePlaybackOwner)) return;
        if(MultiEmbyEnabled) { UpdateMultiResumeCheckpoint(item,time); return; } var updated=item with{ResumeSeconds=time,
            ResumePositionMilliseconds=EmbyResumeDates.Milliseconds(time),LastPlayedDate=DateTimeOffset.FromUnixTimeMilliseconds(_resumePlayedAt).ToString("O")};
        // A position within the last second of the runtime counts as finished. For example, with a
        // runtime of 3600 and a time of 3599, every entry with that Id is removed instead of
        // updated.
        if(item.RuntimeSeconds>0&&time>=item.RuntimeSeconds-1){foreach(var entry in _resumeItems.Where(entry=>entry.Id==item.Id).ToArray()) _resumeItems.Remove(entry);
            ResumeCountText.Text=$"{_resumeItems.Count} 部";ResumeEmptyText.Visibility=_resumeItems.Count==0?Visibility.Visible:Visibility.Collapsed;return;}
        // The item's group key is removed from the hidden list, so the resumed title shows again.
        LocalPreferences.Save(ResumeHiddenKey,LocalPreferences.Read(ResumeHiddenKey,Array.Empty<string>()).Where(key=>key!=EmbyGrouping.Key(item)).ToArray());
        // The updated copy is placed ahead of the existing entries before ContinueWatching merges
        // them, and the collection is then rebuilt in place.
        var merged=EmbyGrouping.ContinueWatching([updated,.._resumeItems]);_resumeItems.Clear();foreach(var entry in merged)_resumeItems.Add(entry);ResumeCountText.Text=$"{_resumeItems.Count} 部";ResumeEmptyText.Visibility=Visibility.Collapsed;
    }
    internal void CancelHomeWatchPreview()
    {
        if(_homePreviewRequest==null)return;
        // Clearing _homePreviewDue lets the next refresh start at once instead of waiting out the
        // one-minute throttle.
        _homePreviewRequest.Cancel();_homePreviewRequest=null;_homePreviewDue=default;
    }
    private void ResetHomeWatchPreview()
    {
        // Beyond cancelling, this also forgets the session and the cached recent and update lists,
        // so nothing from a previous session is shown.
        CancelHomeWatchPreview();_homePreviewSession=null;_homePreviewRecent=null;_homePreviewUpdates=Array.Empty<PelleNor.Models.EmbyUpdateCard>();_homePreviewDue=default;
    }
    internal async Task RefreshHomeWatchPreviewAsync()
    {
        // Previews refresh only for an authenticated user on the Home section, and not during
        // playback preparation, picture-in-picture or offline chat inspection.
        if(App.IsOfflineChatInspection||_preparingPlayback||_pipWindow!=null||_cloudModel is not {IsAuthenticated:true,CurrentSection:"Home"} model)return;
        if(BuiltInSession is null)await AutoRestoreCloudAsync();
        if(MultiEmbyEnabled){await RefreshMultiEmbyAsync(false);return;}
        // The conditions are checked again because the awaits above may have changed the session,
        // the section or the signed-in profile.
        var session=_session;if(session==null||model.CurrentSection!="Home"||!model.IsAuthenticated||model.Profile?.Uid!=_autoCloudUid)return;
        if(_homePreviewSession!=session){ResetHomeWatchPreview();_homePreviewSession=session;}
        // Only one request runs at a time, and a new one may start at most once per minute.
        if(_homePreviewRequest!=null||DateTimeOffset.UtcNow<_homePreviewDue)return;
        // All three requests share a 12-second timeout.
        using var request=new CancellationTokenSource(TimeSpan.FromSeconds(12));_homePreviewRequest=request;_homePreviewDue=DateTimeOffset.UtcNow.AddMinutes(1);var owner=_autoCloudUid;
        // Resume (25), latest (30) and update (48) sections load at the same time. The finally
        // clears the field only if it still holds this request, because a cancel or a newer
        // request may have replaced it.
        try{await Task.WhenAll(
            RefreshWatchSectionAsync(async()=>await _emby.GetContinueWatchingAsync(session,request.Token,25)??[],()=>_resumeItems,ApplyResumeList),
            RefreshWatchSectionAsync(()=>_emby.GetLibraryPreviewAsync(session,"obvirel.virtual.recently-added",request.Token,30),()=>_homePreviewRecent??Array.Empty<PelleNor.Models.EmbyItem>(),items=>_homePreviewRecent=items),
            RefreshWatchSectionAsync(async()=>EmbyMultiServer.Updates((await _emby.GetRecentEpisodesAsync(session,false,request.Token,48)??[]).Select(item=>EmbyMultiServer.Tag(item,"obvirel","ObviRel"))),()=>_homePreviewUpdates??Array.Empty<PelleNor.Models.EmbyUpdateCard>(),cards=>_homePreviewUpdates=cards));
        }finally{if(_homePreviewRequest==request)_homePreviewRequest=null;}
    }
    private IEnumerable<PelleNor.Models.EmbyItem> HomeResumeItems=>_resumeItems;
    internal async Task OpenHomeWatchEntryAsync(HomeWatchEntry entry)
    {
        // In multi-server mode an entry is matched by both Id and server account, since the same
        // Id can exist on more than one server.
        if(MultiEmbyEnabled){
            var item=entry.Kind==HomeWatchKind.Resume?_resumeItems.FirstOrDefault(item=>item.Id==entry.Id&&item.ServerAccountId==entry.Server):
                HomeMultiCards(entry.Kind).Select(card=>card.Item).FirstOrDefault(item=>item.Id==entry.Id&&item.ServerAccountId==entry.Server);
            if(item is not null)await (entry.Kind==HomeWatchKind.Update?ShowMultiUpdateDetailAsync(item):PlayEmbyItemAsync(item));
            return;
        }
        // Resume entries play directly. If the item is no longer in the list, the code falls
        // through to the update and Id lookups.
        if(entry.Resume) { var resume=HomeResumeItems.FirstOrDefault(item=>item.Id==entry.Id); if(resume!=null){await PlayEmbyItemAsync(resume);return;} }
        var update=_homePreviewUpdates?.FirstOrDefault(card=>card.Item.Id==entry.Id);
        if(update!=null)await ShowMultiUpdateDetailAsync(update.Item);else await OpenEmbyItemAsync(entry.Id,entry.Resume);
    }
    private IReadOnlyList<PelleNor.Models.EmbyUpdateCard> HomeMultiCards(HomeWatchKind kind)
    {
        // The feeds are read into an array once because the code below goes through them three
        // times.
        var feeds=MultiFeeds().ToArray();var updates=feeds.SelectMany(feed=>feed.Updates);
        return kind==HomeWatchKind.Following?EmbyMultiServer.Following(updates,feeds.SelectMany(feed=>feed.Watched),feeds.SelectMany(feed=>feed.Favorites)):EmbyMultiServer.Updates(updates);
    }
    private async Task ShowMultiUpdateDetailAsync(PelleNor.Models.EmbyItem item)
    {
        // Items with a series id are swapped for their series detail. If the lookup fails, the
        // original item is shown, unless the resume owner changed meanwhile.
        if(item.SeriesId.Length>0&&SessionForServer(item.ServerAccountId) is {} session){var owner=ResumeOwner;try{
            var series=await _emby.GetItemDetailAsync(session,item.SeriesId);if(owner!=ResumeOwner||SessionForServer(item.ServerAccountId)!=session)return;item=series;
        }catch(Exception){if(owner!=ResumeOwner)return;}}
        await ShowDetailAsync(item);
    }
}
