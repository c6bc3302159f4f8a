/*
 * The colour emoji editor of the chat composer, alone in a window and offline. Once loaded it
 * checks that every bundled emoji of a two-line sample became a picture while Text stayed the
 * plain string, that typing an emoji at the caret through SelectedText adds one picture, and that
 * undo brings the sample back. The editor is saved as color-emoji.png and report.json records the
 * counts; any failed check writes report.json with passed false instead. The application shuts
 * down whatever the outcome.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using PelleNor.Controls;

namespace PelleNor.Views;

internal static class ColorEmojiPreview
{
    internal static void Show(string folder)
    {
        App.IsOfflineChatInspection = true;
        Directory.CreateDirectory(folder);
        const string sample = "彩色表情预览 😀👍❤️🎉\n第二行 🔥✨ 与文字混排";
        var editor = new ColorEmojiEditor { Text = sample, FontSize = 18, Margin = new Thickness(24) };
        var window = new Window { Title = "彩色表情编辑器离线预览", Width = 720, Height = 360, Content = editor };
        window.SetResourceReference(Window.BackgroundProperty, "AppBackground");
        Application.Current.MainWindow = window;
        // Pictures in the document, and emoji in a text that have a bundled picture.
        int Pictures() => editor.Document.Blocks.OfType<Paragraph>().SelectMany(p => p.Inlines).OfType<InlineUIContainer>().Count();
        static int Emoji(string text)
        {
            var count = 0;
            var element = StringInfo.GetTextElementEnumerator(text);
            while (element.MoveNext()) if (ColorEmoji.Bitmap(element.GetTextElement()) is not null) count++;
            return count;
        }
        window.Loaded += async (_, _) =>
        {
            var report = Path.Combine(folder, "report.json");
            try
            {
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                var expected = Emoji(sample);
                if (Pictures() != expected || editor.Text != sample) throw new InvalidOperationException($"Sample shows {Pictures()} of {expected} emoji");
                editor.CaretIndex = sample.Length;
                editor.SelectedText = "💎";
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                if (editor.Text != sample + "💎" || Pictures() != expected + 1) throw new InvalidOperationException("Typed emoji not shown as a picture");
                ApplicationCommands.Undo.Execute(null, editor);
                await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                if (editor.Text != sample) throw new InvalidOperationException("Undo did not restore the sample");
                PlayerPolishPreview.Save(editor, Path.Combine(folder, "color-emoji.png"));
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = true, offline = true, pictures = Pictures(), textLength = editor.Text.Length, typedPicture = true, undo = true }));
            }
            catch (Exception error)
            {
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = false, errorType = error.GetType().Name, error = error.Message }));
            }
            finally { Application.Current.Shutdown(); }
        };
        window.Show();
    }
}
