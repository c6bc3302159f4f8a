using System.IO;
using System.Buffers;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.ViewModels;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using FlowDirection = System.Windows.FlowDirection;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TextBox = System.Windows.Controls.TextBox;

namespace PelleNor.Views;

public sealed partial class WatchView
{
#if WATCH_INTERFACE_ARTIFACTS
    internal async Task InspectDesktopHomeAsync(string summaryPath)
    {
        using JsonDocument data = JsonDocument.Parse(File.ReadAllText(summaryPath));
        _session = _heroSession = new EmbySession("https://offline.invalid", "fixture", "viewer", "界面预览", "desktop");
        var items = EmbyHybridData.Parse(data.RootElement, _emby, _session).Items
            .Where(i => i.PosterUrl is { } posterUrl && EmbyDirectoryPresentation.TrustedArtwork(posterUrl) is not null)
            .DistinctBy(i => i.CatalogWorkKey.Length > 0 ? i.CatalogWorkKey : i.Id)
            .Take(24)
            .ToArray();
        _resumeItems.Clear();
        foreach (var item in items.Take(2))
            _resumeItems.Add(item with { Type = "Episode", SeriesName = "具有较长标题的剧集布局预览", SeasonNumber = 1, IndexNumber = 13, RuntimeSeconds = 1800, ResumeSeconds = 420 });
        _shelves.Clear();
        for (var taxonomy = 0; taxonomy < 3; taxonomy++)
        {
            var shelf = new EmbyShelf(new EmbyLibrary("layout-" + taxonomy, new[] { "影视海报 · 布局预览", "季数标签 · 布局预览", "横向浏览 · 布局预览" }[taxonomy], "mixed"))
            { Status = "" };
            foreach (var item in items.Skip(taxonomy * 8).Take(8)) shelf.Items.Add(item);
            _shelves.Add(shelf);
        }
        LibraryGridPanel.Visibility = Visibility.Collapsed;
        LibraryHomePanel.Visibility = Visibility.Visible;
        LoginCard.Visibility = DisconnectedCard.Visibility = DetailPanel.Visibility = PlayerPanel.Visibility = Visibility.Collapsed;
        BrowserPanel.Visibility = Visibility.Visible;
        ResumeEmptyText.Visibility = FavoritesStatusText.Visibility = Visibility.Collapsed;
        _heroCount = 0;
        if (items.FirstOrDefault() is { } heroItem && await ArtworkImageCache.LoadAsync(new Uri(heroItem.PosterUrl!), 1000, "public", ArtworkLoadGate.Shared, CancellationToken.None) is { } poster)
        {
            HomeHero.SetItems([(heroItem, poster)]);
            _heroCount = 1;
        }
        UpdateHeroLayout();
    }
#endif

    private async Task LoadDetailAsync(EmbyItem initial)
    {
        _detailRequest?.Cancel();
        using CancellationTokenSource request = new();
        _detailRequest = request;
        var token = request.Token;
        var generation = ++_detailGeneration;
        DetailPeople.Children.Clear();
        DetailEpisodes.Children.Clear();
        DetailSeasons.Children.Clear();
        DetailVersions.Children.Clear();
        DetailServerVersions.Children.Clear();
        DetailSeasonHeader.Visibility = Visibility.Collapsed;
        DetailEpisodeCount.Text = "";
        DetailCastHeading.Visibility = DetailCastScroll.Visibility = Visibility.Collapsed;
        if (_session is not { } session) { _detailRequest = null; return; }
        DetailStatus.Text = "正在读取影片详情…";
        try
        {
            if (await TryShowDirectoryDetailAsync(session, initial, generation, token)) return;
            var (versions, seasonCache) = await LoadVersionMetadataAsync(session, initial, token);
            var item = EmbyEpisodeIdentity.IsVirtual(initial.Id)
                ? initial
                : EmbyEpisodeIdentity.PlaybackEpisode(await _emby.GetItemDetailAsync(session, initial.Id, token));
            versions = [.. versions.Select(v => v.Id == item.Id ? item : v)];
            if (generation != _detailGeneration || _session != session || _detailItem?.Id != initial.Id) return;
            _detailItem = item with { RelatedVersions = versions };
            if (item.Type is not ("Series" or "Episode")) RenderVersionButtons(versions);
            SetDetailPlay(item.Type == "Series" ? null : item);
            UpdateDetailStateButtons(item);
            DetailTitle.Text = item.DisplayTitle;
            DetailOverview.Text = item.Overview;
            DetailTechnical.Text = item.MediaDescription;
            DetailTechnicalPanel.Visibility = item.MediaDescription.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateDetailInformation(item);
            foreach (var person in item.People)
            {
                StackPanel chip = new() { Width = 84, Margin = new Thickness(0, 0, 16, 0) };
                RemoteImage avatar = new() { Width = 64, Height = 64, Stretch = Stretch.UniformToFill, SourceUrl = person.ImageUrl };
                Grid initialAndImage = new()
                {
                    Children =
                    {
                        new TextBlock() { Text = person.Name.Length > 0 ? StringInfo.GetNextTextElement(person.Name) : "?", FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                        avatar
                    }
                };
                chip.Children.Add(new RoundedBorder { Child = initialAndImage, CornerRadius = new CornerRadius(32), Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Center, ClipToBounds = true, Background = Brushes.DarkSlateGray });
                chip.Children.Add(new TextBlock() { FontWeight = FontWeights.Bold, FontSize = 12, Text = person.Name, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 8, 0, 4) });
                chip.Children.Add(new TextBlock() { Text = person.Role, Opacity = .65, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 10 });
                DetailPeople.Children.Add(chip);
            }
            if (EmbyMetadataFallback.NeedsPresentation(item) && await EmbyMetadataFallback.ResolveAsync(item, token) is { } extra)
            {
                if (generation != _detailGeneration || _session != session) return;
                if (item.Overview.Length == 0 && !string.IsNullOrWhiteSpace(extra.Overview)) DetailOverview.Text = extra.Overview;
                if (extra.Title.Length > 0 && EmbyMetadataFallback.ReleaseName(item)) DetailTitle.Text = extra.Title;
            }
            DetailStatus.Text = "";
            UpdateDetailLayout();
            if (item.Type is not ("Series" or "Episode"))
            {
                await Task.WhenAll(
                    RefreshDetailBackdropAsync(item, token),
                    AddOtherServerDetailButtonsAsync(item, generation, token));
                return;
            }
            var seriesId = item.Type == "Series" ? item.Id : item.SeriesId;
            if (seriesId.Length == 0) return;
            if (seasonCache.Count == 0) seasonCache[seriesId] = await EpisodeContextAsync(session, seriesId, token);
            if (generation != _detailGeneration || _session != session) return;
            InstallSeasons(item, versions, seasonCache);
            await AddOtherServerDetailButtonsAsync(item, generation, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { if (generation == _detailGeneration) DetailStatus.Text = "详情加载失败：" + ex.Message; }
        finally { if (ReferenceEquals(_detailRequest, request)) _detailRequest = null; }
    }

    private void CancelDetailRefresh()
    {
        _hybridPersonalRequest?.Cancel();
        _hybridSeasonGeneration++;
        _detailArtworkRequest?.Cancel();
        _detailGeneration++;
        _detailRequest?.Cancel();
        _detailRequest = null;
    }

    private void UpdateDetailStateButtons(EmbyItem item)
    {
        DetailFavoriteButton.IsEnabled = DetailPlayedButton.IsEnabled = item.PersonalStateKnown;
        DetailFavoriteButton.Content = DetailIcon("M12 21 3 12C-3 5 6-1 12 6 18-1 27 5 21 12Z", item.IsFavorite);
        DetailPlayedButton.Content = DetailIcon("M22 12a10 10 0 1 1-20 0 10 10 0 0 1 20 0ZM7 12l3 3 7-7", item.IsPlayed);
        DetailFavoriteButton.ToolTip = item.IsFavorite ? "取消收藏" : "收藏";
        DetailPlayedButton.ToolTip = item.IsPlayed ? "标为未看" : "标为已看";
        AutomationProperties.SetName(DetailFavoriteButton, (string?)DetailFavoriteButton.ToolTip);
        AutomationProperties.SetName(DetailPlayedButton, (string?)DetailPlayedButton.ToolTip);
    }
    private async void DetailFavorite_Click(object sender, RoutedEventArgs e) => await ChangeDetailStateAsync(favorite: true);
    private async void DetailPlayed_Click(object sender, RoutedEventArgs e) => await ChangeDetailStateAsync(favorite: false);

    private async Task RefreshDetailBackdropAsync(EmbyItem item, CancellationToken parent = default)
    {
        _detailArtworkRequest?.Cancel();
        using var request = CancellationTokenSource.CreateLinkedTokenSource(parent);
        _detailArtworkRequest = request;
        var token = request.Token;
        var generation = ++_detailArtworkGeneration;
        var session = _session;
        var expectedDetail = _detailGeneration;
        if (_artworkCache is not { } cache) { _detailArtworkRequest = null; return; }
        bool Current() => ReferenceEquals(_detailArtworkRequest, request) && generation == _detailArtworkGeneration && _session == session && _detailGeneration == expectedDetail && session is not null && DetailArtwork is not null;
        try
        {
            if (await cache.LandscapeAsync(item, true, token, true) is { } preview && Current())
            {
                DetailArtwork.Source = preview;
                ApplyPosterTone(preview, detail: true);
            }
            if (await cache.LandscapeAsync(item, true, token, false) is { } full && Current())
            {
                DetailArtwork.Source = full;
                ApplyPosterTone(full, detail: true);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally { if (ReferenceEquals(_detailArtworkRequest, request)) _detailArtworkRequest = null; }
    }

    private void DetailPage_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateDetailLayout();

    private void UpdateDetailLayout()
    {
        if (DetailHero is null) return;
        var width = Math.Max(1, DetailPanel.ViewportWidth > 0 ? DetailPanel.ViewportWidth : ActualWidth);
        var horizontal = width > 1000 ? 36.0 : 22;
        DetailHero.Height = Math.Min(720, Math.Max(460, width * .64));
        DetailHeroContent.Margin = new Thickness(horizontal, 0, horizontal, 6);
        DetailContentBody.Margin = new Thickness(horizontal, 28, horizontal, 32);
        var watchLight = AppAppearance.Light;
        DetailPlayButton.Background = watchLight ? (Brush)FindResource("AccentColor") : Brushes.White;
        DetailPlayButton.Foreground = watchLight ? Brushes.White : Brushes.Black;
        if (DetailOverview.ActualWidth > 0)
        {
            var unclamped = new FormattedText(DetailOverview.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(DetailOverview.FontFamily.Source), 14, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(1, Math.Min(1000, width - horizontal * 2)), LineHeight = 22 };
            DetailOverviewMore.Visibility = unclamped.Height > 67 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void SetDetailPlay(EmbyItem? item)
    {
        DetailPlayButton.Tag = item;
        if (item is not null)
        {
            DetailTechnical.Text = item.MediaDescription;
            DetailTechnicalPanel.Visibility = item.MediaDescription.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        DetailPlayButton.IsEnabled = item is { PersonalStateKnown: true, Type: not "Series" };

        StackPanel text = new() { HorizontalAlignment = HorizontalAlignment.Center };
        StackPanel main = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        var watchForeground = AppAppearance.Light ? Brushes.White : Brushes.Black;
        main.Children.Add(new System.Windows.Shapes.Path() { Data = Geometry.Parse("M0,0 L13,8 L0,16 Z"), Fill = watchForeground, Width = 13, Height = 16, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        main.Children.Add(new TextBlock() { Text = item is { ResumeSeconds: > 0 } ? "继续播放" : "播放", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = watchForeground });
        text.Children.Add(main);
        if (item is { ResumeSeconds: > 0 })
            text.Children.Add(new TextBlock() { Text = item.Type == "Episode" ? $"第 {item.SeasonNumber} 季第 {item.IndexNumber} 集 · {EmbyItem.FormatTime(item.ResumeSeconds)}" : EmbyItem.FormatTime(item.ResumeSeconds), FontSize = 11, Foreground = watchForeground, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
        DetailPlayButton.ContentTemplate = null;
        DetailPlayButton.Content = text;
        DetailFromStartButton.Visibility = item is { ResumeSeconds: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        DetailFromStartButton.Content = DetailIcon("M20 7V2l-4 4a8 8 0 1 0 3 11M20 2h-5");
        AutomationProperties.SetName(DetailPlayButton, item is { ResumeSeconds: > 0 } ? "继续播放" : "播放");
        UpdateDetailLayout();
    }

    private System.Windows.Shapes.Path DetailIcon(string data, bool fill = false) => new()
    { Data = Geometry.Parse(data), Stretch = Stretch.Uniform, Width = 20, Height = 20, Stroke = (Brush)FindResource("PrimaryText"), StrokeThickness = 1.6, Fill = fill ? (Brush)FindResource("PrimaryText") : Brushes.Transparent, StrokeLineJoin = PenLineJoin.Round };

    private void DetailRoutes_Click(object sender, RoutedEventArgs e)
    {
        var menu = BrowseMenu((Button)sender);
        AddRouteEntries(menu);
        menu.IsOpen = true;
    }

    private void UpdateDetailInformation(EmbyItem item)
    {
        DetailMeta.Text = string.Join(" · ", new[] { item.Year > 0 ? item.Year.ToString() : "", item.RuntimeSeconds > 0 ? DetailRuntime(item.RuntimeSeconds) : "", item.TypeLabel }.Where(s => s.Length > 0));
        DetailTags.Children.Clear();
        foreach (var tag in new[] { item.Container.ToUpperInvariant(), item.Is4K ? "4K" : "", item.HasHdr ? "HDR" : "" }.Where(t => t.Length > 0).Distinct())
            DetailTags.Children.Add(new Border { Background = (Brush)FindResource("PanelBackground"), CornerRadius = new CornerRadius(12), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 6, 0), Child = new TextBlock { Text = tag, FontSize = 10, FontWeight = FontWeights.Bold } });
        DetailCastHeading.Visibility = DetailCastScroll.Visibility = item.People.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private static string DetailRuntime(double seconds) { var minutes = (int)Math.Max(0, seconds / 60); return minutes >= 60 ? $"{minutes / 60} 小时 {minutes % 60} 分" : minutes > 0 ? $"{minutes} 分钟" : ""; }

    private string DetailResourcePreference => "watch.resource." + (_session is null || _detailItem is null ? "none" : WatchRefreshPolicy.Identity(_session.ServerUrl, _session.UserId, _cloudModel?.Profile?.Uid ?? 0) + "." + ArtworkIdentity.Hash(EmbyGrouping.Key(_detailItem)));
}
