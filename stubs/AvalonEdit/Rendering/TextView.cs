// Stand-in for AvalonEdit's rendering types: the view holds a plain text box and draws its
// background renderers beneath it.
using System.Windows.Controls;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public enum KnownLayer
    {
        Background,
        Selection,
        Text,
        Caret
    }

    public interface IBackgroundRenderer
    {
        KnownLayer Layer { get; }

        void Draw(TextView textView, DrawingContext drawingContext);
    }

    public class TextView : Border
    {
        internal readonly TextBox Box = new()
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            IsInactiveSelectionHighlightEnabled = true,
            Background = Brushes.Transparent,
            BorderThickness = new System.Windows.Thickness(0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        public TextView()
        {
            Child = Box;
            Box.TextChanged += (_, _) => VisualLinesChanged?.Invoke(this, EventArgs.Empty);
        }

        public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

        public event EventHandler? VisualLinesChanged;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // Every renderer is drawn here, beneath the text box, whatever its Layer says, whereas
            // AvalonEdit puts each renderer in the layer it names.
            foreach (var renderer in BackgroundRenderers)
                renderer.Draw(this, drawingContext);
        }
    }
}
