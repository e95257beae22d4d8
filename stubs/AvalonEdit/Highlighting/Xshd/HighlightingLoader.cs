// Stand-in for AvalonEdit's .xshd loader: it reads the definition's name and its named colours.
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        /// <summary>
        /// Only the root's name and its Color elements are read, and the manager goes unused;
        /// AvalonEdit's loader also builds the rule sets, spans and keywords and resolves imports.
        /// </summary>
        public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager manager)
        {
            var root = XDocument.Load(reader).Root ?? throw new XmlException("Empty highlighting definition");
            var colors = new Dictionary<string, HighlightingColor>();
            foreach (var element in root.Descendants().Where(e => e.Name.LocalName == "Color"))
            {
                var name = (string?)element.Attribute("name");
                if (name != null)
                {
                    colors[name] = new HighlightingColor
                    {
                        Foreground = ToBrush((string?)element.Attribute("foreground")),
                        Background = ToBrush((string?)element.Attribute("background"))
                    };
                }
            }
            return new XshdDefinition((string?)root.Attribute("name") ?? string.Empty, colors);
        }

        private static SimpleHighlightingBrush? ToBrush(string? color) =>
            color == null ? null : new SimpleHighlightingBrush((Color)ColorConverter.ConvertFromString(color));

        private sealed class XshdDefinition(string name, Dictionary<string, HighlightingColor> colors) : IHighlightingDefinition
        {
            public string Name => name;

            public HighlightingColor? GetNamedColor(string colorName) => colors.GetValueOrDefault(colorName);
        }
    }
}
