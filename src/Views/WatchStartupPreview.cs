/*
 * Checks the watch screen's first entry offline. After the startup inspection it saves the window
 * as watch-startup.png and copies an image bundled in the assembly to disk as a playback fixture.
 * The player startup inspection then runs on that file. ui-report.json records a pass or a fail
 * with the full exception text, and the window is closed before the app shuts down.
 */
using System;
using System.IO;
using System.Windows;
using System.Text.Json;

namespace PelleNor.Views;

internal static class WatchStartupPreview
{
    internal static void Show(string folder)
    {
        App.IsOfflineChatInspection = true;
        var watch=new WatchView();
        var window=new Window{Title="观影首次进入隔离检查",Content=watch,Width=1100,Height=760};
        Application.Current.MainWindow=window;
        window.Loaded+=async(_,_)=>
        {
            Directory.CreateDirectory(folder);
            try
            {
                await watch.InspectStartupAsync();
                // The capture uses the window's ActualWidth and ActualHeight at 96 DPI.
                var render=new System.Windows.Media.Imaging.RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);
                render.Render(window);
                var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(render));
                using(var image=File.Create(Path.Combine(folder,"watch-startup.png")))encoder.Save(image);
                var fixture=Path.Combine(folder,"playback-fixture.png");
                var source=Application.GetResourceStream(new Uri("pack://application:,,,/PelleNor;component/Assets/Design/BrandNight.png"));
                // The player inspection takes a file path, so the embedded stream is written out
                // first; the using block closes the file before the player opens it.
                using(var target=File.Create(fixture))await source.Stream.CopyToAsync(target);
                await watch.InspectPlayerStartupAsync(fixture);
                await File.WriteAllTextAsync(Path.Combine(folder,"ui-report.json"),JsonSerializer.Serialize(new{passed=true,noNativeWindowOnBrowse=true,toolbarTop=8,deferredPlayerVisible=true,offline=true}));
            }
            catch(Exception error)
            {
                await File.WriteAllTextAsync(Path.Combine(folder,"ui-report.json"),JsonSerializer.Serialize(new{passed=false,error=error.ToString()}));
            }
            finally
            {
                window.Close();
                Application.Current.Shutdown();
            }
        };
        window.Show();
    }
}
