/*
 * Lays children out in a fixed-column grid. Measure gives each child an equal share of the width
 * with unbounded height. RowHeights takes the tallest desired height in each row. Arrange stacks
 * those rows and puts each child in the cell that CellOf derives from its index and the
 * orientation.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Weave.Controls;

/// <summary>
/// Lays its children out in <see cref="Columns"/> columns of equal width, row by row (Horizontal) or column by
/// column (Vertical); each row is as high as its highest child.
/// </summary>
public class UniformWrapPanel : Panel
{
    public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<UniformWrapPanel, Orientation>(nameof(Orientation));

    public static readonly StyledProperty<int> ColumnsProperty =
        AvaloniaProperty.Register<UniformWrapPanel, int>(nameof(Columns), 1);

    static UniformWrapPanel()
    {
        // Changing either property re-runs measure, and so arrange.
        AffectsMeasure<UniformWrapPanel>(OrientationProperty, ColumnsProperty);
    }

    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public int Columns
    {
        get => GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Columns below 1 count as 1 here and in every helper, so 0 or a negative value never
        // divides by zero.
        var columns = Math.Max(1, Columns);
        var childSize = new Size(availableSize.Width / columns, double.PositiveInfinity);
        foreach (var child in Children)
            child.Measure(childSize);

        // Given unbounded width, the panel asks for columns times its widest child; otherwise it
        // takes all the width offered.
        var width = double.IsInfinity(availableSize.Width)
            ? columns * Children.Select(c => c.DesiredSize.Width).DefaultIfEmpty(0).Max()
            : availableSize.Width;
        return new Size(width, RowHeights().Sum());
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columnWidth = finalSize.Width / Math.Max(1, Columns);
        var heights = RowHeights();
        var tops = new double[heights.Length];
        // Each top is the running sum of the rows above: heights 20, 30, 10 give tops 0, 20, 50.
        for (int r = 1; r < heights.Length; r++)
            tops[r] = tops[r - 1] + heights[r - 1];

        for (int i = 0; i < Children.Count; i++)
        {
            var (row, column) = CellOf(i);
            // Each child fills its whole cell, whatever its desired size.
            Children[i].Arrange(new Rect(column * columnWidth, tops[row], columnWidth, heights[row]));
        }
        return finalSize;
    }

    private double[] RowHeights()
    {
        var columns = Math.Max(1, Columns);
        // The row count rounds up: 7 children in 3 columns make 3 rows.
        var heights = new double[(Children.Count + columns - 1) / columns];
        for (int i = 0; i < Children.Count; i++)
        {
            var row = CellOf(i).Row;
            heights[row] = Math.Max(heights[row], Children[i].DesiredSize.Height);
        }
        return heights;
    }

    private (int Row, int Column) CellOf(int index)
    {
        var columns = Math.Max(1, Columns);
        // Horizontal fills across: index 4 in 3 columns is row 1, column 1. Vertical fills down:
        // with 7 children in 3 columns there are 3 rows, so index 4 is row 1, column 1 and index 6
        // is row 0, column 2.
        var rows = (Children.Count + columns - 1) / columns;
        return Orientation == Orientation.Horizontal
            ? (index / columns, index % columns)
            : (index % rows, index / rows);
    }
}
