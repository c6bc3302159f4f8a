/*
 * Keeps a plain string Text property bound two-way while the RichTextBox document shows recognised
 * emoji as inline pictures. User edits reach Text through TextChanged and Plain, which reads the
 * document's pieces back into a string. Outside changes to Text come back through ReadBinding,
 * which rebuilds one paragraph per line. Colorize turns emoji in runs into pictures and is
 * deferred through QueueColor, so IME composition and the current edit finish first. Offset and
 * Position convert between document pointers and string indexes, so selection, caret, undo, redo,
 * copy and cut all work on plain-text offsets. The _changing flag stops each direction from
 * setting off the other.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace PelleNor.Controls
{
    public sealed class ColorEmojiEditor : RichTextBox
    {
        /// <summary>
        /// Any change to Text calls ReadBinding, which does nothing while the control is writing
        /// Text itself.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(ColorEmojiEditor),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((ColorEmojiEditor)d).ReadBinding()));

        /// <summary>
        /// Set while the control writes Text or rewrites the document, so TextChanged and
        /// ReadBinding do not feed back into each other.
        /// </summary>
        bool _changing;
        /// <summary>
        /// True from the start of an IME composition until its text arrives; the colouring pass
        /// skips itself meanwhile so the composition is not split.
        /// </summary>
        bool _composing;
        /// <summary>
        /// Ensures at most one colouring pass is waiting on the dispatcher.
        /// </summary>
        bool _queued;
        /// <summary>
        /// Lets undo, redo and SelectedText set Text without ReadBinding wiping the history.
        /// </summary>
        bool _preserveUndo;
        /// <summary>
        /// Earlier text with its cursor offset, newest last; Remember caps it at 80 entries.
        /// </summary>
        readonly List<(string Text, int Cursor)> _undo = [];
        readonly List<(string Text, int Cursor)> _redo = [];
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public ColorEmojiEditor()
        {
            Document = new(new Paragraph()) { PagePadding = new(0) };
            Document.SetResourceReference(TextElement.ForegroundProperty, "PrimaryText");
            TextChanged += (_, _) =>
            {
                if (_changing) return;
                var text = Plain();
                // Only a real text change records history, saving the previous Text with the
                // selection start as it stands after the edit.
                if (text != Text) Remember(Text, SelectionStart);
                _changing = true;
                // Because _changing is set, ReadBinding returns at once and the document the user
                // is editing is kept as it is.
                try { SetCurrentValue(TextProperty, text); }
                finally { _changing = false; }
                QueueColor();
            };
            TextCompositionManager.AddPreviewTextInputStartHandler(this, (_, _) => _composing = true);
            TextCompositionManager.AddPreviewTextInputHandler(this, (_, _) =>
            {
                _composing = false;
                QueueColor();
            });
            // Pasted data that has Unicode text is reduced to that text alone, so formatting and
            // objects never enter the document; other data passes through unchanged.
            DataObject.AddPastingHandler(this, (_, e) =>
            {
                if (e.DataObject.GetDataPresent(DataFormats.UnicodeText))
                    e.DataObject = new DataObject(DataFormats.UnicodeText, e.DataObject.GetData(DataFormats.UnicodeText));
            });
            // Undo and redo run on the control's own stacks, and both handlers mark the command
            // handled so it goes no further.
            CommandBindings.Add(new(ApplicationCommands.Undo, (_, e) => { Restore(_undo, _redo); e.Handled = true; }, (_, e) => { e.CanExecute = _undo.Count > 0; e.Handled = true; }));
            CommandBindings.Add(new(ApplicationCommands.Redo, (_, e) => { Restore(_redo, _undo); e.Handled = true; }, (_, e) => { e.CanExecute = _redo.Count > 0; e.Handled = true; }));
            // Switching DataContext clears history, so undo cannot bring back text from the
            // previous context.
            DataContextChanged += (_, _) =>
            {
                _undo.Clear();
                _redo.Clear();
            };
            // SelectedText is cut from Text, so emoji pictures are copied as their text.
            CommandBindings.Add(new(ApplicationCommands.Copy, (_, e) => { Clipboard.SetText(SelectedText); e.Handled = true; }, (_, e) => { e.CanExecute = SelectionLength > 0; e.Handled = true; }));
            // Cut clears the selection through the SelectedText setter, which records an undo
            // entry.
            CommandBindings.Add(new(ApplicationCommands.Cut, (_, e) => { Clipboard.SetText(SelectedText); SelectedText = ""; e.Handled = true; }, (_, e) => { e.CanExecute = SelectionLength > 0; e.Handled = true; }));
        }

        /// <summary>
        /// Image pieces (pictures and line breaks) count as their whole Value and cannot be entered
        /// part-way.
        /// </summary>
        sealed record Piece(string Value, TextPointer Start, TextPointer End, bool Image = false);

        /// <summary>
        /// Walks paragraphs in order. Runs give their text, InlineUIContainers with a string Tag
        /// give that tag, LineBreaks give a newline and Spans are walked into. Any other inline
        /// gives nothing, and a newline piece separates paragraphs.
        /// </summary>
        List<Piece> Pieces()
        {
            var parts = new List<Piece>();
            void Visit(Inline inline)
            {
                switch (inline)
                {
                    case Run i: parts.Add(new(i.Text, i.ContentStart, i.ContentEnd)); break;
                    case InlineUIContainer when inline.Tag is string s: parts.Add(new(s, inline.ElementStart, inline.ElementEnd, true)); break;
                    case LineBreak: parts.Add(new("\n", inline.ElementStart, inline.ElementEnd, true)); break;
                    case Span s:
                        foreach (var child in s.Inlines) Visit(child);
                        break;
                }
            }

            bool first = true;
            foreach (var block in Document.Blocks.OfType<Paragraph>())
            {
                if (!first) parts.Add(new("\n", block.ElementStart, block.ContentStart));
                first = false;
                foreach (var inline in block.Inlines) Visit(inline);
            }
            return parts;
        }

        string Plain() => string.Concat(Pieces().Select(p => p.Value));

        /// <summary>
        /// Example: with "ab", a picture whose text is two chars, then "c", a pointer just after
        /// the picture passes "ab" (2) and the picture (+2) and returns 4; a pointer inside a
        /// picture maps to its start.
        /// </summary>
        int Offset(TextPointer position)
        {
            int offset = 0;
            foreach (var part in Pieces())
            {
                if (position.CompareTo(part.Start) <= 0) return offset;
                if (position.CompareTo(part.End) < 0) return offset + (part.Image ? 0 : Math.Clamp(part.Start.GetOffsetToPosition(position), 0, part.Value.Length));
                offset += part.Value.Length;
            }
            return offset;
        }

        /// <summary>
        /// Example: with the same pieces, offset 3 passes "ab", leaving 1, which falls inside the
        /// picture and returns its start; offset 4 returns its end.
        /// </summary>
        TextPointer Position(int offset)
        {
            offset = Math.Clamp(offset, 0, Text.Length);
            foreach (var part in Pieces())
            {
                if (offset <= part.Value.Length)
                    return offset == part.Value.Length ? part.End : part.Image ? part.Start : part.Start.GetPositionAtOffset(offset) ?? part.Start;
                offset -= part.Value.Length;
            }
            // An offset beyond all pieces maps to the end of the document.
            return Document.ContentEnd;
        }

        public int SelectionStart => Offset(Selection.Start);
        public int SelectionLength => Offset(Selection.End) - SelectionStart;
        public int CaretIndex
        {
            get => Offset(CaretPosition);
            set { CaretPosition = Position(value); Selection.Select(CaretPosition, CaretPosition); }
        }

        /// <summary>
        /// Example: Text "hello", selection from 1 with length 2, value "XY" gives "hXYlo" with the
        /// caret at 3; the old text is recorded for undo first.
        /// </summary>
        public string SelectedText
        {
            get => Text.Substring(SelectionStart, SelectionLength);
            set
            {
                var start = SelectionStart;
                var replacement = Text.Remove(start, SelectionLength).Insert(start, value);
                Remember(Text, start);
                _preserveUndo = true;
                try
                {
                    SetCurrentValue(TextProperty, replacement);
                    CaretIndex = start + value.Length;
                }
                finally { _preserveUndo = false; }
            }
        }

        /// <summary>
        /// Outside changes clear history unless _preserveUndo is set. The text is split on newlines
        /// after CRLF is normalised, each line becomes a margin-less paragraph, and it is coloured
        /// at once.
        /// </summary>
        void ReadBinding()
        {
            if (_changing) return;
            if (!_preserveUndo) { _undo.Clear(); _redo.Clear(); }
            _changing = true;
            try
            {
                // Read before Blocks.Clear removes the old selection, and clamped to the new
                // length.
                var cursor = Math.Min(SelectionStart, Text.Length);
                Document.Blocks.Clear();
                foreach (var line in Text.Replace("\r\n", "\n").Split('\n')) Document.Blocks.Add(new Paragraph(new Run(line)) { Margin = new(0) });
                Colorize();
                CaretIndex = cursor;
            }
            finally { _changing = false; }
        }

        void Remember(string text, int cursor)
        {
            // A new edit drops the oldest entry at the cap and makes redo stale.
            if (_undo.Count == 80) _undo.RemoveAt(0);
            _undo.Add((text, cursor));
            _redo.Clear();
        }

        /// <summary>
        /// Moves the newest snapshot off one stack and pushes the current state onto the other, so
        /// undo and redo mirror each other.
        /// </summary>
        void Restore(List<(string Text, int Cursor)> from, List<(string Text, int Cursor)> to)
        {
            if (from.Count == 0) return;
            var state = from[^1];
            from.RemoveAt(from.Count - 1);
            to.Add((Text, CaretIndex));
            _preserveUndo = true;
            try
            {
                SetCurrentValue(TextProperty, state.Text);
                CaretIndex = state.Cursor;
            }
            finally { _preserveUndo = false; }
        }

        void QueueColor()
        {
            if (_queued) return;
            _queued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                _queued = false;
                // A pass that meets composition or another rewrite is dropped; the next
                // TextChanged or composition end queues a new one.
                if (_composing || _changing) return;
                // Kept as plain-text offsets because Colorize replaces the runs the selection
                // points into.
                var start = SelectionStart;
                var end = start + SelectionLength;
                _changing = true;
                try
                {
                    // EndChange runs before _changing is cleared, so the TextChanged it raises is
                    // ignored.
                    BeginChange();
                    Colorize();
                    Selection.Select(Position(start), Position(end));
                }
                finally { EndChange(); _changing = false; }
            });
        }

        void Colorize()
        {
            // Distinct runs behind text pieces are copied into an array before the document
            // changes. Each run is split into text elements so emoji made of several code points
            // are tested whole, and runs with none are left untouched.
            foreach (var run in Pieces().Where(p => !p.Image).Select(p => p.Start.Parent).OfType<Run>().Distinct().ToArray())
            {
                var parts = new List<Inline>();
                var plain = new System.Text.StringBuilder();
                bool changed = false;
                var iterator = System.Globalization.StringInfo.GetTextElementEnumerator(run.Text);
                while (iterator.MoveNext())
                {
                    var value = iterator.GetTextElement();
                    if (ColorEmoji.Bitmap(value) is null) plain.Append(value);
                    else
                    {
                        changed = true;
                        if (plain.Length > 0) { parts.Add(new Run(plain.ToString())); plain.Clear(); }
                        parts.Add(ColorEmoji.Inline(value, FontSize + 5));
                    }
                }
                if (!changed) continue;
                if (plain.Length > 0) parts.Add(new Run(plain.ToString()));
                var inlines = run.SiblingInlines;
                // Keeps the order of the parts by inserting each before the old run, which is then
                // removed.
                foreach (var item in parts) inlines.InsertBefore(run, item);
                inlines.Remove(run);
            }
        }
    }
}
