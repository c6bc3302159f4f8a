/*
 * Renders message text as a TextBlock of plain runs mixed with inline emoji images, followed by an
 * optional small trailing caption. A change to either property rebuilds every inline from scratch.
 * Render keeps the end of the body and the trailer run, so TrailerBounds and BodyEndBounds can
 * report where they were laid out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelleNor.Models;

namespace PelleNor.Controls;

public sealed class ChatMessageText : TextBlock
{
    public static readonly DependencyProperty MessageTextProperty = DependencyProperty.Register(nameof(MessageText), typeof(string), typeof(ChatMessageText), new PropertyMetadata("", static (d, _) => ((ChatMessageText)d).Render()));
    public static readonly DependencyProperty TrailerProperty = DependencyProperty.Register(nameof(Trailer), typeof(string), typeof(ChatMessageText), new PropertyMetadata("", static (d, _) => ((ChatMessageText)d).Render()));
    private Run? _trailerRun;
    private TextPointer? _bodyEnd;
    public string MessageText { get => (string)GetValue(MessageTextProperty); set => SetValue(MessageTextProperty, value); }
    public string Trailer { get => (string)GetValue(TrailerProperty); set => SetValue(TrailerProperty, value); }
    /// <summary>
    /// Returns Rect.Empty when there is no trailer.
    /// </summary>
    internal Rect TrailerBounds => _trailerRun?.ContentStart.GetCharacterRect(LogicalDirection.Forward) ?? Rect.Empty;
    internal Rect BodyEndBounds => _bodyEnd?.GetCharacterRect(LogicalDirection.Backward) ?? Rect.Empty;

    private void Render()
    {
        Inlines.Clear();
        // Splitting into text elements tests multi-code-point emoji as one unit. Trailing CR/LF is
        // trimmed, so no empty last line appears.
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator((MessageText ?? "").TrimEnd('\r', '\n'));
        var text = new System.Text.StringBuilder();
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            if (ColorEmoji.Bitmap(element) is null) { text.Append(element); continue; }
            // Pending plain text is flushed before the emoji so the original order is kept.
            if (text.Length > 0) { Inlines.Add(new Run(text.ToString())); text.Clear(); }
            Inlines.Add(ColorEmoji.Inline(element, 19));
        }
        if (text.Length > 0) Inlines.Add(new Run(text.ToString()));
        // Taken before the trailer is appended so it marks the end of the body; it is null for
        // empty text.
        _bodyEnd = Inlines.LastInline?.ContentEnd;
        _trailerRun = null;
        if (!string.IsNullOrWhiteSpace(Trailer))
        {
            // The word joiner and non-breaking spaces forbid a line break before or inside the
            // trailer, so it stays whole and attached to the last word.
            _trailerRun = new Run("\u2060\u00a0\u00a0" + Trailer.Replace(' ', '\u00a0')) { FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(144, 177, 192)) };
            Inlines.Add(_trailerRun);
        }
    }
}
