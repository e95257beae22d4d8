// Stand-in for the AvalonEdit editor (the registry does not serve the package): a plain editor
// that shows its text, read-only when asked, selects and scrolls to a range, and keeps the
// highlighting it is given. It colours nothing. Only the members that this program uses are here.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : ContentControl
    {
        public TextEditor()
        {
            Content = TextArea;
        }

        public TextArea TextArea { get; } = new TextArea();

        public string Text
        {
            get => TextArea.TextView.Box.Text;
            set => TextArea.TextView.Box.Text = value ?? string.Empty;
        }

        public bool IsReadOnly
        {
            get => TextArea.TextView.Box.IsReadOnly;
            set => TextArea.TextView.Box.IsReadOnly = value;
        }

        public bool ShowLineNumbers { get; set; }

        public Brush? LineNumbersForeground { get; set; }

        public IHighlightingDefinition? SyntaxHighlighting { get; set; }

        public void Select(int start, int length) => TextArea.TextView.Box.Select(start, length);

        /// <summary>Brings the 1-based line into view.</summary>
        public void ScrollToLine(int line) => TextArea.TextView.Box.ScrollToLine(line - 1);
    }

    public class TextArea : DockPanel
    {
        public TextArea()
        {
            Children.Add(TextView);
        }

        public TextView TextView { get; } = new TextView();

        public ObservableCollection<UIElement> LeftMargins { get; } = new();
    }
}
