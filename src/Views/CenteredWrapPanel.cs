/*
 * Lays children out left to right in rows and starts a new row when the next child would exceed
 * the available width, then centers each row horizontally. MeasureOverride measures the children
 * and totals the size with the same wrap rule that BuildRows applies during arrange. BuildRows
 * reads the DesiredSize values that measuring produced.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fenster.Views;

public sealed class CenteredWrapPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        var availableWidth = double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : availableSize.Width;
        var rowWidth = 0d;
        var rowHeight = 0d;
        var totalHeight = 0d;
        var maxRowWidth = 0d;

        foreach (UIElement child in InternalChildren)
        {
            // An infinite width turns wrapping off, so all children form a single row.
            child.Measure(new Size(availableWidth, availableSize.Height));

            var childWidth = child.DesiredSize.Width;
            var childHeight = child.DesiredSize.Height;

            // A child wider than the panel still begins a row on its own, because wrapping needs
            // rowWidth > 0. For example, width 100 with children 60, 50 and 30 gives rows of width
            // 60 and 80.
            if (!double.IsPositiveInfinity(availableWidth) && rowWidth > 0d && rowWidth + childWidth > availableWidth)
            {
                maxRowWidth = Math.Max(maxRowWidth, rowWidth);
                totalHeight += rowHeight;
                rowWidth = 0d;
                rowHeight = 0d;
            }

            rowWidth += childWidth;
            rowHeight = Math.Max(rowHeight, childHeight);
        }

        maxRowWidth = Math.Max(maxRowWidth, rowWidth);
        totalHeight += rowHeight;

        // With a finite width the panel claims all of it so rows can be centered; with an infinite
        // width it reports the widest row.
        return new Size(
            double.IsPositiveInfinity(availableSize.Width) ? maxRowWidth : availableSize.Width,
            totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var rows = BuildRows(finalSize.Width);
        var y = 0d;

        foreach (var row in rows)
        {
            // The offset is half the leftover width, clamped at 0 so an overwide row starts at the
            // left edge. For example, width 200 with a row of 150 gives x = 25.
            var x = Math.Max(0d, (finalSize.Width - row.Width) / 2d);

            foreach (var child in row.Children)
            {
                var desiredSize = child.DesiredSize;
                child.Arrange(new Rect(new Point(x, y), desiredSize));
                x += desiredSize.Width;
            }

            y += row.Height;
        }

        return finalSize;
    }

    private IReadOnlyList<PanelRow> BuildRows(double availableWidth)
    {
        var rows = new List<PanelRow>();
        var currentChildren = new List<UIElement>();
        var currentWidth = 0d;
        var currentHeight = 0d;

        var maxWidth = double.IsInfinity(availableWidth) ? double.PositiveInfinity : availableWidth;

        foreach (UIElement child in InternalChildren)
        {
            var childWidth = child.DesiredSize.Width;
            var childHeight = child.DesiredSize.Height;

            if (!double.IsPositiveInfinity(maxWidth) && currentChildren.Count > 0 && currentWidth + childWidth > maxWidth)
            {
                // The children are copied because the list is cleared and reused for the next row.
                rows.Add(new PanelRow(currentChildren.ToList(), currentWidth, currentHeight));
                currentChildren.Clear();
                currentWidth = 0d;
                currentHeight = 0d;
            }

            currentChildren.Add(child);
            currentWidth += childWidth;
            currentHeight = Math.Max(currentHeight, childHeight);
        }

        if (currentChildren.Count > 0)
        {
            rows.Add(new PanelRow(currentChildren, currentWidth, currentHeight));
        }

        return rows;
    }

    private sealed record PanelRow(IReadOnlyList<UIElement> Children, double Width, double Height);
}
