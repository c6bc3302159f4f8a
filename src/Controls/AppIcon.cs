/*
 * Draws a named line icon as a stroked, unfilled Path scaled inside a 20 px Viewbox. Kind selects
 * the path markup from a fixed table, and unknown names fall back to the film shape. Unless
 * Foreground is set on the element itself, the stroke takes a per-kind accent that depends on
 * light or dark appearance, or else the MutedText value from GameUi.Theme. Draw runs at
 * construction, on either property change, on load, and on every AppAppearance.Changed while
 * loaded.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace PelleNor.Controls;

public sealed class AppIcon : Viewbox
{
    private readonly Path _path;
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(AppIcon),
            new PropertyMetadata("film", Update));
    /// <summary>
    /// Registered on AppIcon itself, because Viewbox has no Foreground. Its white default is never
    /// drawn, since Draw uses this property only when it holds a local value.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(AppIcon),
            new PropertyMetadata(Brushes.White, Update));
    /// <summary>
    /// Keys are the accepted Kind values. Values are WPF path markup, parsed again by
    /// Geometry.Parse on every Draw.
    /// </summary>
    private static readonly Dictionary<string, string> Icons = new()
    {
        ["settings"] = "M10 2h4l1 3 3 1 3 1-2 4 2 4-3 2-3 1-1 3h-4l-1-3-3-1-3-2 2-4-2-4 3-1 3-1ZM16 12a4 4 0 1 1-8 0 4 4 0 0 1 8 0Z",
        ["scratch"] = "M3 3h18v18H3ZM9 3v18m6-18v18M3 9h18M3 15h18",
        ["eye"] = "M2 12C7 2 17 2 22 12 17 22 7 22 2 12ZM15 12a3 3 0 1 1-6 0 3 3 0 0 1 6 0Z",
        ["eye-off"] = "M3 3 21 21M2 12C5 6 9 4 13 5m3 1c3 1 5 4 6 6-3 6-8 9-14 6m-3-3-3-3M10 10a3 3 0 0 0 4 4",
        ["volume"] = "M3 9h4l5-5v16l-5-5H3ZM16 8c3 2 3 6 0 8m3-12c5 4 5 12 0 16",
        ["home"] = "M3 11 12 3l9 8M5 10v11h5v-7h4v7h5V10",
        ["games"] = "M7 6h10c5 0 7 14 3 14-2 0-3-4-5-4H9c-2 0-3 4-5 4-4 0-2-14 3-14ZM6 9v5m-2-2h4m8-2h.01m3 3h.01",
        ["film"] = "M3 4h18v16H3ZM3 9h18M7 4v5m5-5v5m5-5v5",
        ["download"] = "M12 3v12m-4-4 4 4 4-4M4 16v5h16v-5",
        ["chat"] = "M21 11c0 5-4 8-9 8H7l-4 3 1-6c-1-1-1-3-1-5 0-5 4-8 9-8s9 3 9 8Z",
        ["person"] = "M16 7a4 4 0 1 1-8 0 4 4 0 0 1 8 0ZM4 21v-2c0-7 16-7 16 0v2",
        ["spade"] = "M12 2C9 7 3 9 3 14c0 5 7 6 9 1 2 5 9 4 9-1 0-5-6-7-9-12Zm0 13v7m-3 0h6",
        ["cards"] = "M5 2h14m-16 4h18M2 10h20v12H2Z",
        ["ten"] = "M22 12a10 10 0 1 1-20 0 10 10 0 0 1 20 0ZM7 8h2v8m4-8h4v8h-4Z",
        ["sparkle"] = "m12 2 3 7 7 3-7 3-3 7-3-7-7-3 7-3Z",
        ["horse"] = "m5 21 1-8 7-3 2-7 4-1 2 5-4 1-1 6 3 7M6 13 2 9v7",
        ["dice"] = "M4 3h16v18H4ZM8 7h.01m8 0h.01m-4 5h.01m-4 5h.01m8 0h.01",
        ["wallet"] = "M4 4h15v4M3 8h18v13H3Zm12 4h6v5h-6Z",
        ["search"] = "M18 10a8 8 0 1 1-16 0 8 8 0 0 1 16 0Zm-2 6 6 6",
        ["play"] = "m8 4 13 8-13 8Z",
        ["pause"] = "M8 4v16M16 4v16",
        ["close"] = "m6 6 12 12M6 18 18 6",
        ["next"] = "m4 5 12 7-12 7ZM19 5v14",
        ["wave"] = "M4 9v6m4-9v12m4-15v18m4-15v12m4-9v6",
        ["subtitle"] = "M3 4h18v14H9l-5 4v-4H3ZM7 9h10m-10 5h7",
        ["source"] = "M3 8h14v13H3ZM7 3h14v14m-12-5 5 3-5 3Z",
        ["windows"] = "M3 3h18v18H3Zm9 9h7v7h-7Z",
        ["list"] = "M4 5h.01M4 12h.01M4 19h.01M9 5h12m-12 7h12m-12 7h12",
        ["aspect"] = "M2 5h20v14H2ZM7 9v6m10-6v6",
        ["info"] = "M22 12a10 10 0 1 1-20 0 10 10 0 0 1 20 0ZM12 11v6m0-10h.01",
        ["timer"] = "M12 6a8 8 0 1 0 0 16 8 8 0 0 0 0-16ZM9 2h6m-3 8v5l3 2",
        ["speed"] = "M22 12a10 10 0 1 1-20 0 10 10 0 0 1 20 0Zm-10 2 6-7",
        ["globe"] = "M22 12a10 10 0 1 1-20 0 10 10 0 0 1 20 0ZM2 12h20M12 2c-6 5-6 15 0 20 6-5 6-15 0-20Z",
        ["cast"] = "M3 3h18v18H3Zm9 9h7v7h-7Z",
        ["back"] = "m14 5-7 7 7 7",
        ["arrow"] = "M4 12h16m-6-6 6 6-6 6",
        ["refresh"] = "M20 7a9 9 0 1 0 1 10M20 3v5h-5",
        ["shield"] = "m12 2 9 4-1 10-8 6-8-6L3 6Zm-5 9 3 3 7-7",
        ["gift"] = "M3 9h18v5H3Zm2 5v8h14v-8M12 8v14m0-14C2 8 4-1 9 3l3 5 3-5c5-4 7 5-3 5",
        ["sidebar"] = "M3 4h18v16H3Zm5 0v16",
        ["cloud"] = "M7 19c-7 0-7-10-1-10 0-8 12-9 13-1 7 0 7 11 0 11Z",
        ["more"] = "M5 12h.01M12 12h.01M19 12h.01",
        ["plus"] = "M12 4v16M4 12h16",
        ["chart"] = "M12 2v10h10a10 10 0 1 1-10-10Zm3 0v7h7a8 8 0 0 0-7-7Z",
        ["sliders"] = "M3 6h18M3 12h18M3 18h18M7 3v6M16 9v6M10 15v6",
        ["folder"] = "M2 6h8l2 3h10v12H2Zm0 0V3h8l2 3h8v3",
        ["copy"] = "M8 8h13v13H8ZM3 16V3h13",
        ["pencil"] = "m4 16 12-12 4 4-12 12-5 1Z",
        ["trash"] = "M3 6h18M8 6V3h8v3M5 6l1 15h12l1-15M10 10v7m4-7v7",
        ["sort"] = "M5 3v18m-3-3 3 3 3-3M14 4h7m-7 6h5m-5 6h3",
        ["fullscreen"] = "M8 3H3v5m13-5h5v5M3 16v5h5m13-5v5h-5"
    };
    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public AppIcon()
    {
        // The path is laid out at 24 by 24 and the Viewbox shrinks it to 20, so the 1.7 stroke
        // appears about 1.42 px wide (1.7 × 20 / 24).
        _path = new() { Stretch = Stretch.Uniform, Width = 24, Height = 24 };
        Width = 20; Height = 20; Child = _path;
        // The handler is attached only while loaded and removed on unload, so the static event
        // doesn't keep detached icons alive. Redrawing on load picks up any appearance switch that
        // happened while the icon was detached.
        Loaded += (_, _) => { Services.AppAppearance.Changed += Draw; Draw(); };
        Unloaded += (_, _) => Services.AppAppearance.Changed -= Draw;
        // A property-changed callback doesn't fire for default values, so without this call an
        // icon whose Kind and Foreground are never set would have no geometry.
        Draw();
    }
    private static void Update(DependencyObject value, DependencyPropertyChangedEventArgs args) => ((AppIcon)value).Draw();
    private void Draw()
    {
        // ReadLocalValue returns UnsetValue unless Foreground was assigned or bound on this
        // element. A Foreground from a style setter therefore doesn't count, and styled icons keep
        // their accent colour.
        _path.Fill = null; _path.Stroke = ReadLocalValue(ForegroundProperty) == DependencyProperty.UnsetValue ? ColorBrush(Kind) ?? GameUi.Theme("MutedText", "#A4BAC7") : Foreground;
        _path.StrokeThickness = 1.7; _path.StrokeLineJoin = PenLineJoin.Round;
        _path.StrokeStartLineCap = _path.StrokeEndLineCap = PenLineCap.Round;
        _path.Data = Geometry.Parse(Icons.GetValueOrDefault(Kind, Icons["film"]));
    }
    private static Brush? ColorBrush(string kind)
    {
        // Appearance is read on every call, so a new brush is built for each redraw rather than
        // cached.
        var light = Services.AppAppearance.Light;
        var color = kind switch
        {
            "home" or "search" or "refresh" => light ? "#167E91" : "#6CD9EA",
            "games" or "cards" or "ten" => light ? "#7350B5" : "#B9A0FF",
            "film" or "volume" or "sparkle" or "scratch" or "spade" => light ? "#9D6413" : "#FFC969",
            "folder" or "download" => light ? "#246F9B" : "#7CB7FF",
            "chat" or "person" or "check" => light ? "#167958" : "#76DEBA",
            "dice" or "horse" => light ? "#A54F25" : "#FFAB83",
            "delete" or "trash" => light ? "#B7354D" : "#FF7B92",
            _ => null
        };
        // Kinds outside the switch return null, which makes Draw use the theme value instead.
        return color is null ? null : new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }
}
