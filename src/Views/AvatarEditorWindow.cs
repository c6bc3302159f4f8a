/*
 * Lets the signed-in user pick a system avatar or load a local JPEG/PNG, crop it by dragging and
 * zooming in a 240-unit square, and save it through the model's portal. State and library load
 * when the window loads, and Save stays disabled until that succeeds. PositionCrop keeps an
 * uploaded image covering the square, and CropPng redraws the same placement at 512×512. _bitmap
 * and _selected are exclusive choices, and OwnsAccount is rechecked after each await so that
 * results for a closed window or another session are dropped.
 */
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public sealed class AvatarEditorWindow : Window {
    readonly StackPanel _cropHost = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Every crop calculation assumes this 240-unit square, and CropPng scales the placement by
    /// 512/240.
    /// </summary>
    readonly Canvas _crop = new() { Width = 240, Height = 240, ClipToBounds = true, Background = Brushes.Black };
    readonly Image _cropImage = new();
    /// <summary>
    /// Multiplies the cover scale: at 1 the image just covers the square, and at 3 it is three
    /// times that size.
    /// </summary>
    readonly Slider _zoom = new() { Minimum = 1, Maximum = 3, Value = 1, Width = 240, Margin = new(0, 10, 0, 0) };
    BitmapSource? _bitmap;
    Point? _drag;
    /// <summary>
    /// Offset of the image centre from the square's centre, clamped by PositionCrop so that no
    /// empty edge shows.
    /// </summary>
    double _panX, _panY;
    readonly MainViewModel _model;
    /// <summary>
    /// Session identity captured at construction; OwnsAccount compares it to detect a sign-in
    /// change.
    /// </summary>
    readonly string _identity;
    readonly TextBlock _notice = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 10) };
    readonly WrapPanel _library = new();
    readonly Button _save = new() { Content = "保存并同步", Margin = new(0, 12, 0, 0) };
    readonly StackPanel _choices = new();
    PortalAvatar? _state;
    string? _selected;
    /// <summary>
    /// Sent with each save and renewed whenever the picture, zoom or pan changes, so a retry of an
    /// unchanged choice reuses the same id.
    /// </summary>
    string _requestId = Guid.NewGuid().ToString();
    bool _saving, _closed;

    FrameworkElement BuildCrop() {
        _crop.Children.Add(_cropImage);
        _cropHost.Children.Add(new TextBlock { Text = "拖动调整，滑轨缩放；圆形区域为头像显示范围。", Margin = new(0, 12, 0, 8), TextWrapping = TextWrapping.Wrap });
        var grid = new Grid { Width = 240, Height = 240 };
        grid.Children.Add(_crop);
        // The ring ignores hit testing so that drags reach the canvas beneath it.
        grid.Children.Add(new Ellipse { Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false });
        _cropHost.Children.Add(grid); _cropHost.Children.Add(_zoom);
        _zoom.ValueChanged += (_, _) => { _requestId = Guid.NewGuid().ToString(); PositionCrop(); };
        // Capturing the mouse keeps move and release events arriving after the pointer leaves the
        // square.
        _crop.MouseLeftButtonDown += (_, e) => { _drag = e.GetPosition(_crop); _crop.CaptureMouse(); e.Handled = true; };
        // Pans by the distance moved since the last event, and PositionCrop then clamps the
        // result.
        _crop.MouseMove += (_, e) => { if (_drag is not { } previous) return; var p = e.GetPosition(_crop); _panX += p.X - previous.X; _panY += p.Y - previous.Y; _drag = p; _requestId = Guid.NewGuid().ToString(); PositionCrop(); };
        _crop.MouseLeftButtonUp += (_, _) => { _drag = null; _crop.ReleaseMouseCapture(); };
        return _cropHost;
    }
    void PickImage(object sender, RoutedEventArgs e) {
        var dialog = new OpenFileDialog { Title = "选择头像", Filter = "静态 JPEG / PNG|*.jpg;*.jpeg;*.png" };
        if (dialog.ShowDialog(this) != true) return;
        try {
            // Rejects files over 5 MiB before any decoding.
            if (new FileInfo(dialog.FileName).Length > 5 * 1024 * 1024) throw new InvalidDataException("图片最大 5 MiB。");
            using var stream = File.OpenRead(dialog.FileName);
            // The first decoder caches nothing, so frame count and size are checked before the
            // pixels are loaded.
            var probe = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
            if (probe.Frames.Count != 1) throw new InvalidDataException("请选择静态图片。");
            // The product is computed as long so that it cannot overflow int.
            var first = probe.Frames[0]; if (first.PixelWidth > 8192 || first.PixelHeight > 8192 || (long)first.PixelWidth * first.PixelHeight > 25_000_000) throw new InvalidDataException("图片边长最大 8192，总像素最大 2500 万。");
            // The probe has already read from the stream, so it is rewound before decoding again.
            stream.Position = 0;
            // OnLoad caches the pixels, so the frame stays usable after the using block disposes
            // the stream.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            var frame = Orient(decoder.Frames[0]); frame.Freeze();
            // An upload replaces any system choice, resets pan and zoom, and clears every library
            // highlight.
            _bitmap = frame; _selected = null; _panX = _panY = 0; _zoom.Value = 1; _cropImage.Source = frame; _cropHost.Visibility = Visibility.Visible; PositionCrop(); _requestId = Guid.NewGuid().ToString(); foreach (Button child in _library.Children) child.BorderThickness = new Thickness(1); _notice.Text = "裁切预览；点击保存后上传 512×512 PNG。";
        } catch (Exception exception) { _notice.Text = "图片无法使用：" + exception.Message; }
    }
    /// <summary>
    /// Reads the orientation value from the metadata and falls back to 1 when it is missing or
    /// unreadable. Values 2, 4, 5 and 7 mirror horizontally first; 3 and 4 rotate 180, 6 and 7
    /// rotate 90, and 5 and 8 rotate 270. When no transform is needed, the frame itself is
    /// returned.
    /// </summary>
    static BitmapSource Orient(BitmapFrame frame) {
        var orientation = 1; try { if (frame.Metadata is BitmapMetadata m && m.GetQuery("/app1/ifd/{ushort=274}") is { } value) orientation = Convert.ToInt32(value); } catch { }
        var group = new System.Windows.Media.TransformGroup();
        if (orientation is 2 or 4 or 5 or 7) group.Children.Add(new System.Windows.Media.ScaleTransform(-1, 1));
        var angle = orientation switch { 3 or 4 => 180, 6 or 7 => 90, 5 or 8 => 270, _ => 0 };
        if (angle != 0) group.Children.Add(new System.Windows.Media.RotateTransform(angle));
        return group.Children.Count == 0 ? frame : new TransformedBitmap(frame, group);
    }
    /// <summary>
    /// Example: a 1000×500 image gets scale max(0.24, 0.48) = 0.48 and becomes 480×240, so panX is
    /// clamped to ±120, panY to 0, and Left ranges from −240 to 0.
    /// </summary>
    void PositionCrop() { if (_bitmap is null) return; var scale = Math.Max(240.0 / _bitmap.PixelWidth, 240.0 / _bitmap.PixelHeight) * _zoom.Value; _cropImage.Width = _bitmap.PixelWidth * scale; _cropImage.Height = _bitmap.PixelHeight * scale; _panX = Math.Clamp(_panX, -(_cropImage.Width - 240) / 2, (_cropImage.Width - 240) / 2); _panY = Math.Clamp(_panY, -(_cropImage.Height - 240) / 2, (_cropImage.Height - 240) / 2); Canvas.SetLeft(_cropImage, (240 - _cropImage.Width) / 2 + _panX); Canvas.SetTop(_cropImage, (240 - _cropImage.Height) / 2 + _panY); }
    byte[] CropPng() {
        var visual = new DrawingVisual();
        // Redraws the on-screen placement scaled by 512/240; a Left of −120 and a width of 480
        // become −256 and 1024, and anything outside the 512 target is cut off.
        using (var context = visual.RenderOpen()) context.DrawImage(_bitmap!, new Rect(Canvas.GetLeft(_cropImage) * 512 / 240, Canvas.GetTop(_cropImage) * 512 / 240, _cropImage.Width * 512 / 240, _cropImage.Height * 512 / 240));
        var target = new RenderTargetBitmap(512, 512, 96, 96, PixelFormats.Pbgra32); target.Render(visual);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(target)); using var output = new MemoryStream(); encoder.Save(output); return output.ToArray();
    }

    public AvatarEditorWindow(MainViewModel model) {
        // The identity is captured once here; a later sign-in under another identity makes
        // OwnsAccount false.
        _model = model; _identity = model.Portal.SessionIdentity; Title = "编辑头像"; Width = 640; Height = 740; MinWidth = 430; MinHeight = 540; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "AppBackground"); SetResourceReference(ForegroundProperty, "PrimaryText");
        var panel = new StackPanel { Margin = new(20) };
        panel.Children.Add(new TextBlock { Text = "统一云端头像", FontSize = 23, FontWeight = FontWeights.Bold });
        panel.Children.Add(new UserAvatar { Source = model.UserAvatar, DisplayName = model.IdentityName, Width = 80, Height = 80, Margin = new(0, 14, 0, 14) });
        var pick = new Button { Content = "上传本地图片并裁切", HorizontalAlignment = HorizontalAlignment.Left }; pick.Click += PickImage; _choices.Children.Add(pick);
        _choices.Children.Add(BuildCrop()); _choices.Children.Add(new TextBlock { Text = "Bottts 系统头像", FontWeight = FontWeights.Bold, Margin = new(0, 16, 0, 10) }); _choices.Children.Add(_library);
        panel.Children.Add(_choices); panel.Children.Add(_notice);
        var cancel = new Button { Content = "取消", Margin = new(0, 8, 0, 0) }; cancel.Click += (_, _) => Close(); _save.Click += Save; panel.Children.Add(_save); panel.Children.Add(cancel);
        // Closing sets _closed, which makes OwnsAccount false, so pending loads and saves stop
        // touching the window.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Loaded += async (_, _) => await LoadAsync(); Closed += (_, _) => _closed = true;
    }
    /// <summary>
    /// With _state still null, the account comparison is skipped; after loading, the current
    /// profile must belong to the loaded avatar's account.
    /// </summary>
    bool OwnsAccount => !_closed && _model.IsAuthenticated && _model.Portal.SessionIdentity == _identity && (_state is null || _model.Profile?.AccountId == _state.AccountId);
    async Task LoadAsync() {
        // Every early return below leaves Save disabled, so a failed or stale load cannot be saved
        // over.
        _save.IsEnabled = false;
        try {
            var state = await _model.Portal.GetAvatarStateAsync(); _state = state;
            if (!OwnsAccount || _state is null) { _notice.Text = "账号已改变或没有可编辑的头像，请重新打开。"; return; }
            var choices = await _model.Portal.GetAvatarLibraryAsync(); if (!OwnsAccount) return;
            _library.Children.Clear();
            foreach (var item in choices) {
                // A thick border marks the currently assigned system avatar, and Tag keeps its id
                // for re-highlighting after a conflict.
                var button = new Button { Content = new UserAvatar { Url = item.Url, Width = 64, Height = 64 }, Padding = new(6), Margin = new(4), ToolTip = item.Id, Tag = item.Id, BorderThickness = new(_state.Source == "system" && _state.AvatarId == item.Id ? 3 : 1) };
                // Choosing a system avatar discards any uploaded bitmap and hides the crop area.
                button.Click += (_, _) => { _selected = item.Id; _bitmap = null; _cropHost.Visibility = Visibility.Collapsed; _requestId = Guid.NewGuid().ToString(); foreach (Button child in _library.Children) child.BorderThickness = new(1); button.BorderThickness = new(3); _notice.Text = "已选择，保存后跨设备同步。"; };
                _library.Children.Add(button);
            }
            _notice.Text = "仅列出可手选的 Bottts。当前已分配的其他头像会继续保留。"; _save.IsEnabled = true;
        } catch (Exception exception) { _notice.Text = "读取失败：" + exception.Message; }
    }
    async void Save(object sender, RoutedEventArgs e) {
        // Save is async void and can be clicked again during an await, so _saving blocks a second
        // concurrent save.
        if (_saving || !OwnsAccount || _state is null) return;
        if (_selected is null && _bitmap is null) { _notice.Text = "请先选择头像或上传图片。"; return; }
        _saving = true; _choices.IsEnabled = _save.IsEnabled = false;
        try {
            // When no bitmap is present, the check above guarantees that _selected is set.
            var saved = _bitmap is null ? await _model.Portal.SelectSystemAvatarAsync(_state, _selected!, _requestId) : await _model.Portal.UploadAvatarCheckedAsync(CropPng(), _state, _requestId);
            // For a changed account, the method returns quietly, and finally leaves the controls
            // disabled.
            if (!OwnsAccount) return;
            // A missing result or one for another account counts as a failure, and the old avatar
            // is kept.
            if (saved is null || saved.AccountId != _state.AccountId) throw new InvalidDataException("头像保存未得到确认。");
            await _model.RefreshUnifiedAvatarAsync(true);
            if (!_closed) Close();
        } catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Conflict) {
            // A conflict means the cloud avatar changed elsewhere, so the latest state is reloaded
            // instead of overwriting it.
            if (!OwnsAccount) return;
            try { var latest = await _model.Portal.GetAvatarStateAsync(); _state = latest; await _model.RefreshUnifiedAvatarAsync(true); }
            catch { _state = null; _notice.Text = "云端头像已改变，但刷新失败。请关闭后重新打开编辑器。"; return; }
            // The pending choice is dropped so that the user must choose again against the fresh
            // state.
            _selected = null; _bitmap = null; _cropHost.Visibility = Visibility.Collapsed; _requestId = Guid.NewGuid().ToString();
            // Re-highlights the library button that matches the reloaded system avatar, if there
            // is one.
            foreach (Button child in _library.Children) child.BorderThickness = new(_state?.Source == "system" && _state.AvatarId == child.Tag as string ? 3 : 1);
            _notice.Text = "云端头像已改变，已刷新。请重新选择并确认保存，未覆盖其他设备的修改。";
        } catch (Exception exception) { if (!_closed) _notice.Text = "保存失败，旧头像保持不变。可重试：" + exception.Message; }
        finally { _saving = false; _choices.IsEnabled = _save.IsEnabled = OwnsAccount; }
    }
}
