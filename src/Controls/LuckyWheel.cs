/*
 * Draws a prize wheel with one equal slice per JSON prize entry, carrying its icon and a label cut
 * to nine characters. The slices are drawn inside a rotating transform, and the hub and top
 * pointer are drawn after it, so only the slices turn. StartWaiting spins endlessly while a draw
 * is pending. StopAt jumps straight to a prize, and StopAtAsync eases from the current angle to a
 * target computed by GameLuckyAnimation. All of them drive the same RotateTransform angle.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelleNor.Models;
using System.Text.Json;

namespace PelleNor.Controls;

/// <summary>Prize wheel drawn with one slice per prize and a pointer at the top.</summary>
public sealed class LuckyWheel : FrameworkElement
{
    /// <summary>
    /// Each entry is read for its "icon" and "label"; the count fixes the slice angle.
    /// </summary>
    private readonly JsonElement[] _prizes;
    /// <summary>
    /// While an animation runs, this reads the animated angle.
    /// </summary>
    public double Rotation { get => _rotation.Angle; set => _rotation.Angle = value; }
    private readonly RotateTransform _rotation = new();

    public LuckyWheel(JsonElement[] prizes)
    {
        _prizes = prizes;
        MaxWidth = 390;
        HorizontalAlignment = HorizontalAlignment.Center;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Stays square: the available width capped at 390 and at least 1, or 390 when the width is
        // infinite.
        var side = Math.Max(1, Math.Min(390, double.IsInfinity(availableSize.Width) ? 390 : availableSize.Width));
        return new Size(side, side);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Example: at 390 × 390 the radius is 390 × 0.83 / 2 ≈ 161.9.
        var radius = Math.Min(ActualWidth, ActualHeight) * 0.83 / 2;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The centre is refreshed on every render so the wheel still turns about its middle after
        // a resize.
        _rotation.CenterX = center.X;
        _rotation.CenterY = center.Y;
        dc.PushTransform(_rotation);
        for (var i = 0; i < _prizes.Length; i++)
        {
            // Slice i is centred on this angle, so slice 0 sits under the pointer at −90°; with 4
            // prizes slice 1 is centred at 0° and spans −45° to 45°.
            var start = -90.0 + 360.0 * i / _prizes.Length;
            var a1 = (start - 180.0 / _prizes.Length) * Math.PI / 180;
            var a2 = (start + 180.0 / _prizes.Length) * Math.PI / 180;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(center, true, true);
                context.LineTo(new Point(center.X + radius * Math.Cos(a1), center.Y + radius * Math.Sin(a1)), true, false);
                // The large-arc flag is set only for a single prize, whose slice covers the whole
                // turn.
                context.ArcTo(new Point(center.X + radius * Math.Cos(a2), center.Y + radius * Math.Sin(a2)),
                    new Size(radius, radius), 0, _prizes.Length == 1, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(GameUi.Color(i % 2 == 0 ? "#102F41" : "#173C4B"), new Pen(GameUi.Color("#315367"), .5), geometry);
            var angle = start * Math.PI / 180;
            // Icon and label sit on the slice's centre line at 67% of the radius.
            var anchor = new Point(center.X + Math.Cos(angle) * radius * .67, center.Y + Math.Sin(angle) * radius * .67);
            var icon = JsonData.Text(_prizes[i], "icon", "");
            var fontSize = Math.Max(18, radius * .15);
            var emoji = ColorEmoji.Bitmap(icon);
            // Draws a colour emoji bitmap when one is available, otherwise the icon as plain text.
            if (emoji is not null) dc.DrawImage(emoji, new Rect(anchor.X - fontSize / 2, anchor.Y - radius * .075 - fontSize / 2, fontSize, fontSize));
            else DrawText(dc, icon, new Point(anchor.X, anchor.Y - radius * .075), fontSize, Brushes.White);
            var label = JsonData.Text(_prizes[i], "label", "");
            DrawText(dc, label.Length > 9 ? label[..9] : label, new Point(anchor.X, anchor.Y + radius * .085), 11, Brushes.White);
        }
        dc.DrawEllipse(null, new Pen(GameUi.Gold, 3), center, radius, radius);
        // Ends the rotation, so the hub, its text and the pointer stay fixed.
        dc.Pop();
        dc.DrawEllipse(GameUi.Color("#07111D"), new Pen(GameUi.Cyan, 2), center, 39, 39);
        DrawText(dc, "H", new Point(center.X, center.Y - 8), 28, GameUi.Cyan);
        DrawText(dc, "OBVIREL", new Point(center.X, center.Y + 18), 10, GameUi.Muted);
        DrawText(dc, "▼", new Point(center.X, center.Y - radius - 8), 28, GameUi.Gold);
    }

    private void DrawText(DrawingContext dc, string value, Point at, double size, Brush color)
    {
        var text = new FormattedText(value, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, color, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Offsets by half the measured size so the text is centred on the given point.
        dc.DrawText(text, new Point(at.X - text.Width / 2, at.Y - text.Height / 2));
    }

    /// <summary>
    /// Each cycle adds 1080°, exactly three turns, so restarting from the same angle shows no jump.
    /// </summary>
    public void StartWaiting()
        => _rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(Rotation, Rotation + 1080, TimeSpan.FromSeconds(2))
        { RepeatBehavior = RepeatBehavior.Forever });

    /// <summary>
    /// Rotation is read before the animation is removed so the wheel stops where it visibly was.
    /// For index i of n prizes the angle is −360·i/n; for example, n = 4 and i = 1 gives −90°,
    /// which brings slice 1 from 0° under the pointer. An out-of-range index keeps the current
    /// angle modulo 360.
    /// </summary>
    public void StopAt(int index)
    {
        var current = Rotation;
        _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        if (_prizes.Length == 0 || index < 0 || index >= _prizes.Length) Rotation = current % 360;
        else Rotation = GameLuckyAnimation.Normalize(-360.0 * index / _prizes.Length);
    }

    /// <summary>Cancelable final arrival at the given prize under the top pointer;
    /// on cancellation the wheel holds its current angle.</summary>
    public async Task StopAtAsync(int index, CancellationToken token)
    {
        var current = Rotation;
        // Setting the local value right after removing the animation keeps the wheel from snapping
        // back to its pre-animation angle.
        _rotation.BeginAnimation(RotateTransform.AngleProperty, null); Rotation = current;
        // A null target from SmoothTargetRotation is raised as an exception before any animation
        // starts.
        var target = GameLuckyAnimation.SmoothTargetRotation(current, index, _prizes.Length)
            ?? throw new InvalidOperationException("开奖结果的奖项不在当前轮盘中，请刷新奖项列表。");
        // Asynchronous continuations keep the awaiting caller from running inside the animation's
        // Completed handler.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var animation = new DoubleAnimation(current, target, TimeSpan.FromSeconds(GameLuckyAnimation.SettleDuration(current, target)))
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        // On completion the normalised angle is stored and the animation removed so the local
        // value holds.
        animation.Completed += (_, _) => { Rotation = GameLuckyAnimation.Normalize(target); _rotation.BeginAnimation(RotateTransform.AngleProperty, null); completed.TrySetResult(); };
        _rotation.BeginAnimation(RotateTransform.AngleProperty, animation);
        // WaitAsync lets the token end the wait early, and the finally block then freezes the
        // wheel at the angle it had reached.
        try { await completed.Task.WaitAsync(token); }
        finally { if (token.IsCancellationRequested) { var held = Rotation; _rotation.BeginAnimation(RotateTransform.AngleProperty, null); Rotation = held; } }
    }
}
