/*
 * Checks the watch screen's detail and home layouts against a live library in read-only mode. It
 * restores the portal session, finds a reference series by search and resolves its shared catalog
 * through EmbySharedCatalog, then proves that a second lookup makes no further catalog request.
 * The sidebar and watch view are rendered in Light and Dark, and the detail, scrolled detail, home
 * and home background screens are saved as PNG files. An artwork sheet of the related versions is
 * saved after that, and report.json is written on pass or fail before cleanup restores the
 * appearance and exits.
 */
using PelleNor.Models;
using PelleNor.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WControl=System.Windows.Controls.Control;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Grid=System.Windows.Controls.Grid;

namespace PelleNor.Views;
internal static class WatchPrecisionPreview
{
    internal static void Show(string folder)
    {
        App.IsOfflineChatInspection = true;
        Directory.CreateDirectory(folder);
        // Rendering is forced to software for the whole process, so captures do not rely on
        // graphics hardware.
        RenderOptions.ProcessRenderMode=System.Windows.Interop.RenderMode.SoftwareOnly;
        var root=new Grid{IsHitTestVisible=false};
        // A fixed 160-unit sidebar column on the left; the watch view fills the remaining star
        // column.
        root.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(160)});
        root.ColumnDefinitions.Add(new ColumnDefinition());
        // Data context for the sidebar, holding only these three properties.
        root.DataContext=new{CurrentSection="Watch",IdentityName="界面核验",BalanceText="—"};
        root.Children.Add(new NavigationSidebar());
        var watch=new WatchView();
        Grid.SetColumn(watch,1);root.Children.Add(watch);
        var window=new Window{Title="观影 Mac 精准对齐 · 只读核验",Content=root,Width=1440,Height=1240};
        Application.Current.MainWindow=window;
        var previous=AppAppearance.Mode;
        window.Loaded+=async(_,_)=>
        {
            var checks=new List<string>();
            string stage="restore";
            try
            {
                using var portal=new PortalClient(new WindowsCredentialStore("PelleNor/PortalSession"));
                var profile=await portal.RestoreSessionAsync();
                using var emby=new EmbyService(new MemoryStore());
                var session=ReadEmbySession();
                if(session is null)
                {
                    var cloud=await portal.GetEmbyCloudAsync()??throw new InvalidOperationException("No cloud configuration");
                    session=await emby.ImportCloudAsync(cloud,cloud.ServerUrl);
                }
                stage="search";
                var items=await emby.SearchAsync(session,"龙之家族");
                // Only the first grouped result of type Series is used; a search with none fails
                // the run at stage search.
                var grouped=EmbyGrouping.Group(items).FirstOrDefault(i=>i.Type=="Series") ?? throw new InvalidOperationException("Reference title unavailable");
                int calls=0;
                // A new GUID subfolder gives every run an empty cache.
                var cache=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObviRel","precision-readonly-cache",Guid.NewGuid().ToString("N"));
                // The fetch delegate increments calls for each catalog request before passing it
                // on to the portal.
                var shared=new EmbySharedCatalog(emby,session,profile.Uid,async(id,ct)=>{calls++;return await portal.EmbyCatalogAsync(session,id,ct);},cache);
                stage="catalog";
                var catalog=await shared.ResolveAsync(session,grouped,grouped.RelatedVersions) ?? throw new InvalidOperationException("Shared catalog unavailable");
                // Warm check: resolving the same title again must leave calls unchanged, for
                // example 3 before and 3 after; any increase fails the run.
                int before=calls;await shared.ResolveAsync(session,grouped,grouped.RelatedVersions);
                if(calls!=before)throw new InvalidOperationException("Warm catalog repeated network request");
                checks.Add("Read existing shared VPS catalog; second lookup made no VPS request");
                foreach(var mode in new[]{"Light","Dark"})
                {
                    AppAppearance.Set(mode);
                    // Background is a dynamic reference to AppBackground, so it follows the
                    // appearance just set.
                    root.SetResourceReference(Panel.BackgroundProperty,"AppBackground");
                    stage="detail-"+mode;
                    await watch.InspectPrecisionDetailAsync(session,catalog);
                    await Task.Delay(350);
                    Save(root,folder,"detail-"+mode);
                    watch.InspectPrecisionScroll(540);
                    await Task.Delay(150);
                    Save(root,folder,"detail-content-"+mode);
                    stage="home-"+mode;
                    await watch.InspectPrecisionHomeAsync(session,catalog);
                    await Task.Delay(200);
                    Save(root,folder,"home-"+mode);
                    watch.InspectPrecisionHomeScroll();
                    await Task.Delay(200);
                    Save(root,folder,"home-background-"+mode);
                    checks.Add(mode+": real catalog artwork, detail layout, resources and blurred home background rendered");
                }
                // Runs after the loop, so the artwork sheet is captured in the Dark appearance.
                await SaveCandidateArtworkAsync(root,watch,session,catalog,folder);
                // warmAdditionalRequests can be written as 0 because this line is reached only
                // after the warm check passed.
                var report=new{passed=true,liveReadOnly=true,parents=catalog.Related.Count,episodes=catalog.Episodes.Count,libraryNames=catalog.LibraryNames.Values.Distinct().Count(),catalogRequests=calls,warmAdditionalRequests=0,assemblySha256=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(typeof(WatchView).Assembly.Location))),checks};
                var reportPath=Path.Combine(folder,"report.json");
                await File.WriteAllTextAsync(reportPath,JsonSerializer.Serialize(report,new JsonSerializerOptions{WriteIndented=true}));
            }
            catch(Exception error)
            {
                var reportPath=Path.Combine(folder,"report.json");
                // Only these three messages are copied into the report's check field; any other
                // error leaves it empty and records just the type name.
                var known=error.Message is "Detail hero crop geometry mismatch" or "Resources not visible" or "Reference image unavailable";
                // authenticated records whether the portal session entry holds any text, which
                // separates a missing sign-in from other failures.
                await File.WriteAllTextAsync(reportPath,JsonSerializer.Serialize(new{passed=false,stage,errorType=error.GetType().Name,check=known?error.Message:"",authenticated=!string.IsNullOrEmpty(new WindowsCredentialStore("PelleNor/PortalSession").Read())}));
            }
            finally
            {
                // Same cleanup order as on success: shutdown preparation, appearance restore,
                // exit.
                await watch.PrepareForShutdownAsync();
                AppAppearance.Set(previous);
                Application.Current.Shutdown();
            }
        };
        window.Show();
    }
    private static async Task SaveCandidateArtworkAsync(Grid root,WatchView watch,EmbySession session,EmbyCatalog catalog,string folder)
    {
        // Two-column sheet with one cell per related version: its landscape artwork, name with
        // source label and library name, which is empty when the id has no entry.
        var panel=new UniformGrid{Columns=2,Margin=new Thickness(20)};
        var cache=new WatchArtworkCache(session);
        foreach(var item in catalog.Related)
        {
            var stack=new StackPanel{Margin=new Thickness(8)};
            stack.Children.Add(new Image{Source=await cache.LandscapeAsync(item,true),Height=200,Stretch=Stretch.Uniform});
            stack.Children.Add(new TextBlock{Text=item.Name+" · "+item.SourceLabel,FontSize=12,TextWrapping=TextWrapping.Wrap});
            stack.Children.Add(new TextBlock{Text=catalog.LibraryNames.GetValueOrDefault(item.Id,""),FontSize=12});
            panel.Children.Add(stack);
        }
        // The watch view is collapsed and the sheet placed in its column for one capture; the
        // sheet is then removed and the view shown again.
        watch.Visibility=Visibility.Collapsed;
        Grid.SetColumn(panel,1);root.Children.Add(panel);
        await Task.Delay(100);
        Save(root,folder,"native-artwork-candidates");
        root.Children.Remove(panel);watch.Visibility=Visibility.Visible;
    }
    private static EmbySession? ReadEmbySession()
    {
        // An unreadable or absent entry gives null, so the caller imports from the cloud instead.
        try{return JsonSerializer.Deserialize<EmbySession>(new WindowsCredentialStore("PelleNor/EmbySession").Read()??"null");}catch{return null;}
    }
    private static void Save(FrameworkElement root,string folder,string name)=>PlayerPolishPreview.Save(root,Path.Combine(folder,name+".png"));
    /// <summary>
    /// Holds one value in memory for this run only; nothing is persisted.
    /// </summary>
    private sealed class MemoryStore:ISessionStore
    {
        private string? _value;
        public string? Read()=>_value;
        public void Save(string value){_value=value;}
        public void Clear(){_value=null;}
    }
}
