// Stand-in for AvalonEdit's highlighting types: definitions are kept by name and hand out their
// named colours; nothing is coloured with them.
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }

        HighlightingColor? GetNamedColor(string name);
    }

    public class HighlightingColor
    {
        public SimpleHighlightingBrush? Foreground { get; set; }

        public SimpleHighlightingBrush? Background { get; set; }
    }

    public class SimpleHighlightingBrush
    {
        public SimpleHighlightingBrush(Color color)
        {
            Brush = new SolidColorBrush(color);
        }

        public Brush Brush { get; }
    }

    public class HighlightingManager
    {
        private readonly Dictionary<string, IHighlightingDefinition> _definitions = new(StringComparer.OrdinalIgnoreCase);

        public static HighlightingManager Instance { get; } = new();

        public IReadOnlyCollection<IHighlightingDefinition> HighlightingDefinitions => _definitions.Values;

        public IHighlightingDefinition? GetDefinition(string name) =>
            _definitions.TryGetValue(name, out var definition) ? definition : null;

        /// <summary>
        /// This stub ignores the extensions, unlike AvalonEdit, which also registers the definition
        /// under each extension for lookup by extension.
        /// </summary>
        public void RegisterHighlighting(string name, string[] extensions, IHighlightingDefinition highlighting)
        {
            _definitions[name] = highlighting;
        }
    }
}
