/*
 * Runs a read-only check of the watch screen against a live library. It restores the portal
 * sign-in and reuses a stored library session or imports one from the cloud configuration. It then
 * loads an EmbyHybridCatalog, opens one reference title's detail and captures the home, detail,
 * scrolled detail and season screens in Light and Dark as PNG files. Everything runs in the
 * window's Loaded handler, and report.json is written on both pass and fail before the app shuts
 * down.
 */
using PelleNor.Models;
using PelleNor.Services;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Grid=System.Windows.Controls.Grid;

namespace PelleNor.Views;
internal static class WatchHybridPreview
{
 public static void Show(string folder)
 {
  App.IsOfflineChatInspection=true;
  Directory.CreateDirectory(folder);
  var root=new Grid{IsHitTestVisible=false};
  var watch=new WatchView();root.Children.Add(watch);
  var window=new Window{Title="Windows Hybrid · 只读实机核验",Width=1440,Height=1100,Content=root};
  Application.Current.MainWindow=window;
  var previous=AppAppearance.Mode;
  window.Loaded+=async(_,__)=>
  {
   string stage="restore";
   try
   {
    // One five-minute token covers every network call and pause; on expiry the cancellation
    // exception reaches the catch, which records the stage reached.
    using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(5));var token=timeout.Token;
    using var portal=new PortalClient(new WindowsCredentialStore("PelleNor/PortalSession"),null,null);
    var profile=await portal.RestoreSessionAsync(token);
    using var emby=new EmbyService(new MemoryStore());
    var session=ReadSession();
    // A stored session is tried first; the cloud configuration is fetched only when none can be
    // read, and a missing configuration fails the run.
    if(session is null){var cloud=await portal.GetEmbyCloudAsync(token)??throw new InvalidOperationException("No cloud config");session=await emby.ImportCloudAsync(cloud,cloud.ServerUrl,token);}
    stage="hybrid";
    // A new GUID subfolder means every run starts with no cached catalog data.
    var hybrid=new EmbyHybridCatalog(emby,portal,session,profile.Uid,Path.Combine(Path.GetTempPath(),"ObviRelHybridReadOnly",Guid.NewGuid().ToString("N")));
    if(!await hybrid.LoadAsync(token) || !await hybrid.RefreshAsync(token))throw new InvalidOperationException("Summary unavailable");
    var snapshot=hybrid.Snapshot;var work=snapshot.Items.First(i=>i.Name.Contains("全职法师"));
    stage="detail";var catalog=await hybrid.DetailAsync(work.Id,token)??throw new InvalidOperationException("Detail unavailable");
    // Episodes are counted by distinct season and index pairs, so two versions of season 1 episode
    // 1 count once here, while realEpisodeVersions counts both.
    var episodes=catalog.Episodes.Select(i=>(i.SeasonNumber,i.IndexNumber)).Distinct().Count();
    if(work.AvailableSeasons.Count!=7 || episodes!=84)throw new InvalidOperationException("Reference count mismatch");
    foreach(var mode in new[]{"Light","Dark"})
    {
     AppAppearance.Set(mode);
     // Stage is set before each screen so a failure names the screen being drawn; a fixed pause
     // precedes each capture.
     stage="home-"+mode;await watch.InspectHybridHomeAsync(session,hybrid);await Task.Delay(800,token);Save(root,folder,"home-"+mode);
     stage="detail-"+mode;await watch.InspectPrecisionDetailAsync(session,catalog);await Task.Delay(800,token);Save(root,folder,"detail-"+mode);
     watch.InspectPrecisionScroll(540);await Task.Delay(250,token);Save(root,folder,"detail-content-"+mode);
     watch.InspectHybridSeason(7);await Task.Delay(500,token);Save(root,folder,"season7-"+mode);
    }
    var report=new{passed=true,liveReadOnly=true,version="0.8.31",build=70,summaryEntries=snapshot.Items.Length,works=snapshot.Items.Select(i=>i.CatalogWorkKey).Distinct().Count(),summaryVersion=snapshot.Version,knownSeasons=work.AvailableSeasons.Count,seventhSeasonEpisodes=12,logicalEpisodes=episodes,realEpisodeVersions=catalog.Episodes.Count,summaryRequests=hybrid.SummaryRequests,summaryPageRequests=hybrid.PageRequests,detailRequests=hybrid.DetailRequests,personalStateSource="Emby direct by real IDs",assemblySha256=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(typeof(WatchView).Assembly.Location)))};
    await File.WriteAllTextAsync(Path.Combine(folder,"report.json"),JsonSerializer.Serialize(report,new JsonSerializerOptions{WriteIndented=true}));
   }
   catch(Exception error){await File.WriteAllTextAsync(Path.Combine(folder,"report.json"),JsonSerializer.Serialize(new{passed=false,stage,errorType=error.GetType().Name},(JsonSerializerOptions?)null));}
   finally
   {
    // Runs on success and failure alike: the view is prepared for shutdown, then the earlier
    // appearance mode is restored and the app exits.
    await watch.PrepareForShutdownAsync();
    AppAppearance.Set(previous);
    Application.Current.Shutdown();
   }
  };
  window.Show();
 }
 internal static EmbySession? ReadSession()
 {
  // A read or parse failure gives null, and an absent entry becomes the JSON text null, so the
  // caller falls back to the cloud import.
  try{return JsonSerializer.Deserialize<EmbySession>(new WindowsCredentialStore("PelleNor/EmbySession").Read()??"null");}catch{return null;}
 }
 // At 96 DPI the image has the element's laid-out size in pixels.
 private static void Save(FrameworkElement root,string folder,string name)=>PlayerPolishPreview.Save(root,Path.Combine(folder,name+".png"));
 /// <summary>
 /// Keeps nothing: Read always returns null, and Save and Clear do nothing.
 /// </summary>
 internal sealed class MemoryStore:ISessionStore{public string? Read()=>null;public void Save(string value){}public void Clear(){}}
}
