/*
 * Applies a dark or light palette to application resources, following the saved mode or, in System
 * mode, the Windows app theme setting. Initialize creates one brush per key and hooks system
 * preference changes, app activation and window loading. Refresh then recolours those brushes in
 * place, replaces the gradient and opacity resources, updates every window's title bar through
 * DWM, and raises Changed. Refresh does nothing unless it is forced or the lightness has changed.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace PelleNor.Services;

/// <summary>User-selectable appearance with live refresh when Windows changes theme.</summary>
public static class AppAppearance
{
    static bool _initialized;
    static bool _applied;
    public static event Action? Changed;
    /// <summary>
    /// Keys, Dark and Bright are parallel arrays matched by index, and the eight-digit entries
    /// carry an alpha value.
    /// </summary>
    static readonly string[] Keys = ["AppBackground", "SidebarBackground", "PanelBackground", "PanelSoft", "LineColor", "PrimaryText", "MutedText",
        "AccentColor", "BlueColor", "MintColor", "GoldColor", "DangerColor", "AccentSoft", "PanelRaised", "BubbleBackground", "SelfBubbleBackground"];
    static readonly string[] Dark = ["#08131E", "#0D1B29", "#122638", "#0F202F", "#284353", "#F0F6FA", "#A4BAC7", "#76DCD9", "#76DCD9", "#96E2BC",
        "#E7BD72", "#FFA1AC", "#204650", "#193348", "#E6122938", "#DF2A5663"];
    static readonly string[] Bright = ["#EDF4F7", "#E3EDF2", "#FAFDFE", "#EAF1F5", "#BCD0D9", "#132E3E", "#526C7C", "#167E91", "#246F9B", "#167958",
        "#9D6413", "#B7354D", "#CEE8EA", "#DFEBF1", "#F0FAFDFE", "#E5CDE9ED"];
    public static string Mode => LocalPreferences.Read("appearance.mode", "System");
    public static bool Light { get; private set; }
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    public static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        // Brushes are created once and later recoloured rather than replaced, so elements already
        // holding them update.
        foreach (var key in Keys) Application.Current.Resources[key] = new SolidColorBrush();
        // Refresh is posted to the application dispatcher because it touches resources and
        // windows.
        SystemEvents.UserPreferenceChanged += (_, _) => _ = Application.Current.Dispatcher.InvokeAsync(Refresh);
        Application.Current.Activated += (_, _) => Refresh();
        // Windows that had no handle during an earlier Refresh get their title bar set when they
        // load.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => { if (sender is Window window) ApplyChrome(window); }));
        Refresh();
    }
    public static void Set(string mode)
    {
        // Unknown modes are ignored, while a valid one is saved and applied even if the lightness
        // is unchanged.
        if (mode is not ("Dark" or "Light" or "System")) return;
        LocalPreferences.Save("appearance.mode", mode);
        Refresh(force: true);
    }
    static bool SystemLight()
    {
        // A missing key or value, or any error, yields dark.
        try { return Convert.ToInt32(Registry.GetValue(
            "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "AppsUseLightTheme", 0)) != 0; }
        catch { return false; }
    }
    public static void Refresh() => Refresh(false);
    static void Refresh(bool force)
    {
        bool light = Mode == "Light" || Mode == "System" && SystemLight();
        if (!force && _applied && light == Light) return;
        Light = light;
        _applied = true;
        for (int i = 0; i < Keys.Length; i++)
        {
            var color = (Color)ColorConverter.ConvertFromString((light ? Bright : Dark)[i])!;
            // Frozen brushes cannot be changed, so they are replaced, and only elements that look
            // the resource up again see the new brush.
            if (Application.Current.Resources[Keys[i]] is SolidColorBrush brush && !brush.IsFrozen) brush.Color = color;
            else Application.Current.Resources[Keys[i]] = new SolidColorBrush(color);
        }
        Application.Current.Resources["HeroGradient"] = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(light ? "#DDEEF1" : "#163D4B")!,
            (Color)ColorConverter.ConvertFromString(light ? "#F7EDDF" : "#122638")!, 45);
        Application.Current.Resources["HomeArtworkOpacity"] = light ? .08 : .22;
        Application.Current.Resources["HomeArtworkMask"] = new LinearGradientBrush(
            new GradientStopCollection { new(Colors.Transparent, 0), new(Color.FromArgb(80, 255, 255, 255), .35), new(Colors.White, 1) },
            new(0, 1), new(1, 0));
        foreach (Window window in Application.Current.Windows) ApplyChrome(window);
        Changed?.Invoke();
    }
    static void ApplyChrome(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Skips windows that have no handle yet; the Loaded handler covers them later.
        if (hwnd == IntPtr.Zero) return;
        var dark = Light ? 0 : 1;
        DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
    }
    /// <summary>
    /// Puts fixed dark brushes into the element's own resources, overriding the application palette
    /// for its subtree, and Refresh never updates these.
    /// </summary>
    public static void InstallDark(FrameworkElement element)
    {
        for (int i = 0; i < Keys.Length; i++) element.Resources[Keys[i]] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Dark[i])!);
    }
}
