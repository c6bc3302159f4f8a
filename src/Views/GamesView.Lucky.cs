/*
 * Builds the lucky-wheel card: a wheel showing the prize list, a spin-count box with a live cost
 * estimate, a spin button and a stop button. A spin registers a request key, sets the wheel
 * waiting and calls the server. The wheel settles only on the prize whose key the server result
 * names; on any failure it is reset and the error is rethrown. The count lives in _luckyVisitCount
 * and is saved to local preferences only when valid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Services;
using PelleNor.Controls;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public partial class GamesView : UserControl
{
    UIElement LuckyCard(JsonElement lucky)
    {
        var maximum = Models.JsonData.Number(lucky, "maxSpins", 100);
        var savedCount = LocalPreferences.Read("games.luckyCount", "1");
        // A saved count that is not a number, or lies outside 1..maxSpins (default 100), falls
        // back to 1. For example, a stored 150 with maxSpins 100 shows 1.
        _luckyVisitCount = int.TryParse(savedCount, out var parsedSpins) && parsedSpins >= 1 && parsedSpins <= maximum
            ? savedCount
            : "1";
        var prizes = Models.JsonData.Array(lucky, "prizes");
        var wheel = new LuckyWheel(prizes);
        var stopKey = Models.GameLuckyAnimation.StopKey(Models.JsonData.Get(lucky, "result"));
        // Index of the prize named by the result already in the loaded data, or -1 if none
        // matches. Only the stop button uses it.
        var settledIndex = Array.FindIndex(prizes, prize => Models.JsonData.Text(prize, "key") == stopKey);
        // Replays the settle animation: it waits 1.2 s, then stops at the loaded result. If the
        // view's lifetime is cancelled, the wheel is stopped at -1.
        async void Stop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                wheel.StartWaiting();
                await Task.Delay(1200, _lifetime.Token);
                await wheel.StopAtAsync(settledIndex, _lifetime.Token);
            }
            catch (OperationCanceledException) { wheel.StopAt(-1); }
        }
        void RememberCount(string value)
        {
            // The field keeps whatever was typed, but only a count in 1..maximum is persisted.
            _luckyVisitCount = value;
            if (int.TryParse(value, out var spins) && spins >= 1 && spins <= maximum)
                LocalPreferences.Save("games.luckyCount", value);
        }
        var cost = new TextBlock { Style = (Style)FindResource("Sub") };
        var countBox = new TextBox { Width = 70, Text = _luckyVisitCount, MaxLength = 4, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Free spins are used first. 5 spins with 2 free at 10 each estimate (5-2)*10 = 30. When
        // the free spins cover the count, Math.Max keeps the cost at 0.
        void RefreshCost() => cost.Text = int.TryParse(countBox.Text, out var n) && n > 0
            ? $"优先使用免费次数 · 预计消耗 {Math.Max(0, n - Models.JsonData.Number(lucky, "freeSpins")) * Models.JsonData.Number(lucky, "costPerSpin"):N0} 银元"
            : "请输入有效抽奖次数";
        countBox.TextChanged += (_, _) => RefreshCost();
        countBox.TextChanged += (_, _) => RememberCount(countBox.Text);
        RefreshCost();
        async Task SpinAsync()
        {
            // maxSpins is read again at click time, and a bad count is rejected before any key or
            // animation starts.
            if (!int.TryParse(countBox.Text, out var count) || count < 1 || count > Models.JsonData.Number(lucky, "maxSpins", 100)) throw new InvalidOperationException("抽奖次数超出范围。");
            // 幂等键必须在用户点击抽奖时入册，覆盖所有路径（含请求阶段失败后以为按钮需释放而再点）
            var key = MutationKey($"lucky:{count}");
            wheel.StartWaiting();
            try
            {
                var next = await Portal.LuckySpinAsync(count, key, _lifetime.Token);
                // The key is completed only after a server reply, so a failed request leaves it
                // uncompleted.
                _requestKeys.Complete(key);
                // 服务端奖项是动画停靠的唯一来源；绝不回退到 prizes[^1] 或任意索引。
                var stop = Models.GameLuckyAnimation.StopKey(Models.JsonData.Get(next, "result"));
                // This local settledIndex hides the one from the loaded card. An empty stop key
                // maps straight to -1 without searching.
                var settledIndex = stop.Length > 0 ? Array.FindIndex(prizes, prize => Models.JsonData.Text(prize, "key") == stop) : -1;
                if (settledIndex < 0)
                {
                    // The result is still rendered before the throw, so the server's report stays
                    // visible even though the wheel cannot land on it.
                    Render(next);
                    throw new InvalidOperationException("已收到开奖结果，但停靠奖项缺失或不在当前奖项列表中；请刷新核对，勿重复抽奖。");
                }
                await wheel.StopAtAsync(settledIndex, _lifetime.Token);
                Render(next);
                await Main.RefreshAfterGameAsync();
            }
            catch
            {
                // 异步错误会被 RunAsync 的错误视图吞掉；必须先复位动画，才能在结果未知场景使按钮返回「抽奖」。
                wheel.StopAt(-1);
                throw;
            }
        }
        var stopButton = new Button { Content = "⏸ 停靠", Margin = new Thickness(0, 0, 9, 0), ToolTip = "本页未提供强制的页内停靠动作" };
        stopButton.Click += Stop_Click;
        return new StackPanel { Margin = new Thickness(0, 12, 0, 0), Children = {
            new TextBlock { Text = $"消耗 {Models.JsonData.Number(lucky, "costPerSpin")} 银元，免费 {Models.JsonData.Number(lucky, "freeSpins")} 次", Style = (Style)FindResource("Sub") },
            wheel,
            new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0), Children = {
                stopButton,
                new Button { Content = "✨ 抽奖", Style = (Style)FindResource("P"), Margin = new Thickness(0, 0, 10, 0), Command = new AsyncRelayCommand(() => RunAsync(SpinAsync)) },
                new TextBlock { Text = "次数", Style = (Style)FindResource("Sub"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
                countBox, cost } },
            new TextBlock { Text = "页面加载顺序：先读取 fruits.php?n=N 的奖项计划；视觉动画与 gameapi.php?act=luckySpin 并行，成功结果出现后才把实测停靠停在对应奖项。", Style = (Style)FindResource("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) }
        } };
    }
}
