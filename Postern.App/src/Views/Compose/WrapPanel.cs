using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Postern.App.Views.Compose;

/// <summary>
/// Arranging criterion: flow the children left to right and start a new row when the next one would
/// not fit. The size of a selection chip depends on its text, so a regular grid would leave the
/// lists either clipped or half-empty; this is the standard idiom when the sizes are uneven. The
/// rows nest inside a vertical stack, so a new row has to start at its natural width (alignment is
/// left and the host does not stretch it) while a wider window simply leaves the right side free
/// instead of pushing into it.
/// </summary>
internal sealed class WrapPanel : Panel
{
    public double HorizontalSpacing { get; set; } = 4;
    public double VerticalSpacing { get; set; } = 4;

    /// <summary>The final chip grows to the end of its row.</summary>
    public bool StretchLast { get; set; } = true;

    /// <summary>Rows as half-open ranges of children, in order, with the row height.</summary>
    private List<(int From, int To, double Height)> Lines(double width)
    {
        var lines = new List<(int, int, double)>();
        double x = 0, line = 0;
        int start = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            var s = Children[i].DesiredSize;
            // The i > start guard keeps at least one child on every row, so a chip wider than the
            // row gets a row of its own instead of an empty row before it.
            if (i > start && x + s.Width > width)
            {
                lines.Add((start, i, line));
                start = i;
                x = 0;
                line = 0;
            }
            // Spacing is added after every child, including the last in a row, so the fit test
            // counts a trailing gap; with spacing 4, chips of 50 and 46 need 104, not 100.
            x += s.Width + HorizontalSpacing;
            line = Math.Max(line, s.Height);
        }
        if (Children.Count > start) lines.Add((start, Children.Count, line));
        return lines;
    }

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width would keep everything on one row; 100000 stands in so the row split
        // can still run.
        double width = double.IsInfinity(available.Width) ? 100000 : available.Width;
        foreach (UIElement child in Children) child.Measure(new Size(width, available.Height));

        var lines = Lines(width);
        double height = lines.Sum(l => l.Item3) + Math.Max(0, lines.Count - 1) * VerticalSpacing;
        // Reported width is the widest row including its trailing spacing, and is used only when
        // the host gives no width.
        double rowWidth = lines.Count == 0 ? 0
            : lines.Max(l => Enumerable.Range(l.Item1, l.Item2 - l.Item1).Sum(i => ItemWidth(i)));
        return new Size(double.IsInfinity(available.Width) ? rowWidth : available.Width, height);
    }

    private double ItemWidth(int i) => Children[i].DesiredSize.Width + HorizontalSpacing;

    /// <remarks>If a chip is wider than the row it is given, it spills into whatever is next; nothing
    /// is forced to fit.</remarks>
    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        foreach (var (first, to, height) in Lines(final.Width))
        {
            double x = 0;
            for (int i = first; i < to; i++)
            {
                var child = Children[i];
                var desired = child.DesiredSize;
                // Only the last child overall stretches, not the last of each row, and it never
                // shrinks below its desired width.
                double w = StretchLast && i == Children.Count - 1 ? Math.Max(desired.Width, final.Width - x) : desired.Width;
                // Children are centred vertically within their row's height.
                child.Arrange(new Rect(x, y + (height - desired.Height) / 2, Math.Max(0, w), desired.Height));
                // Advance by the desired width, not the stretched one, so positions match what
                // Lines measured.
                x += desired.Width + HorizontalSpacing;
            }
            y += height + VerticalSpacing;
        }
        return final;
    }
}
