/*
 * Shows one gift-money packet and keeps it current. The constructor draws the packet it was given,
 * then the Loaded handler fetches fresh state from the portal. Every state change ends in Render,
 * which throws away the panel and rebuilds it from _packet, _busy, _ready and _notice. _busy stops
 * refreshes from overlapping, and _ready keeps the claim button disabled until a refresh has
 * succeeded.
 */
using PelleNor.Models;
using PelleNor.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelleNor.Views;

public sealed partial class RedPacketWindow : Window
{
    private readonly PortalClient _portal;
    private readonly RedPacketRequests _requests;
    private readonly Func<Task> _wallet;
    private ChatRedPacket _packet;
    private bool _busy;
    /// <summary>
    /// Starts false, so the first render offers no claim until the server has confirmed the
    /// packet's state.
    /// </summary>
    private bool _ready;
    private readonly StackPanel _content = new() { Margin = new(24) };
    private string _notice = "";

    public RedPacketWindow(PortalClient portal, long uid, ChatRedPacket packet, Func<Task> wallet)
    {
        _portal = portal;
        _requests = new(portal, uid);
        _packet = packet;
        _wallet = wallet;
        Title = "红包详情";
        Width = 420; Height = 600; MinWidth = 320; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("AppBackground");
        Foreground = (Brush)Application.Current.FindResource("PrimaryText");
        Content = new ScrollViewer { Content = _content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Loaded += async (_, _) => await RefreshAsync();
        // Draws the passed-in packet at once, so the window is not empty while the Loaded refresh
        // runs.
        Render();
    }

    public async Task RefreshAsync()
    {
        // A refresh already in flight makes a second call return at once instead of overlapping
        // requests.
        if (_busy) return;
        _busy = true;
        try
        {
            var response = await _portal.RedPacketsAsync(_packet.Id);
            // A response without a packet keeps the previous one rather than blanking the window.
            _packet = response.Packet ?? _packet;
            _ready = true;
        }
        catch (Exception ex) { _ready = false; _notice = "详情刷新失败：" + ex.Message; }
        finally
        {
            _busy = false;
            Render();
        }
    }

    /// <summary>
    /// Claims under the key RedPacketRequests keeps for this packet, shows the portal's answer,
    /// then has the owner refresh the wallet and the packets, which refreshes this window too.
    /// </summary>
    private async Task ClaimAsync()
    {
        if (_busy || !_ready || !_packet.CanClaim) return;
        _busy = true;
        Render();
        var claimed = false;
        try
        {
            var response = await _requests.ClaimAsync(_packet.Id);
            _packet = response.Packet ?? _packet;
            _notice = response.Code == "processing" ? "领取结果确认中，请稍后刷新状态。"
                : response.Amount is { } amount ? $"领取成功：{amount:N0} 银元" : response.Message ?? "";
            claimed = true;
        }
        catch (Exception ex) { _notice = "领取失败：" + ex.Message; }
        finally
        {
            _busy = false;
            Render();
        }
        if (claimed) await _wallet();
    }

    private TextBlock Text(string value, double size = 15, Brush? color = null) => new() { Text = value, FontSize = size, Foreground = color ?? Foreground, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 14) };

    private void Render()
    {
        _content.Children.Clear();
        _content.Children.Add(Text("🧧", 42, Brushes.Gold));
        _content.Children.Add(Text(_packet.Title, 25));
        _content.Children.Add(Text(_packet.Creator + " 的红包"));
        _content.Children.Add(Text($"{_packet.TotalAmount:N0} 银元 · {_packet.TotalCount} 份"));
        _content.Children.Add(Text($"剩余 {_packet.RemainingCount} 份 · {_packet.RemainingAmount:N0} 银元"));
        if (_packet.MyAmount is { } mine) _content.Children.Add(Text($"已领取 {mine:N0} 银元", 22, Brushes.Gold));
        // Zero means no expiry is shown. 253402300799999 is the largest value
        // FromUnixTimeMilliseconds accepts, so larger values are skipped rather than thrown on.
        if (_packet.ExpiresAtMs > 0 && _packet.ExpiresAtMs < 253402300799999)
            _content.Children.Add(Text("截止 " + DateTimeOffset.FromUnixTimeMilliseconds(_packet.ExpiresAtMs).ToLocalTime().ToString("MM-dd HH:mm:ss"), 12));
        _content.Children.Add(Text("与 TG 群聊共用红包及领取规则，资格和到账金额以服务端为准。", 12));
        // The label is chosen in priority order: busy, then not ready, then claimable, then the
        // server's disabled reason.
        var claim = new Button { Content = _busy ? "正在处理…" : !_ready ? "请先刷新状态" : _packet.CanClaim ? "拆红包" : _packet.DisabledReason, IsEnabled = _ready && _packet.CanClaim && !_busy, Style = (Style)FindResource("PrimaryButtonStyle"), Margin = new(0, 4, 0, 14) };
        claim.Click += async (_, _) => await ClaimAsync();
        _content.Children.Add(claim);
        if (_notice.Length > 0) _content.Children.Add(Text(_notice, 14, Brushes.Gold));
        var refresh = new Button { Content = "刷新状态", IsEnabled = !_busy };
        refresh.Click += async (_, _) => await RefreshAsync(); _content.Children.Add(refresh);
        // A null claim list renders as an empty list.
        foreach (var c in _packet.Claims ?? Array.Empty<RedPacketClaim>()) _content.Children.Add(Text($"{c.Label}　{c.Amount:N0} 银元", 14));
    }
}
