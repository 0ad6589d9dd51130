/*
 * Checks how a sheet layout derives its label count, label size and cell origins from sheet size,
 * columns, rows, gaps and margins.
 */
using ZaltaNor.Core.Models;

namespace ZaltaNor.Tests.Core;

public class SheetLayoutTests
{
    [Fact]
    public void Cells_and_the_label_size_follow_columns_gaps_and_margins()
    {
        var layout = new SheetLayout
        {
            SheetWidthMm = 210, SheetHeightMm = 297, Columns = 3, Rows = 8,
            GapHorizontalMm = 5, GapVerticalMm = 0, MarginLeftMm = 10, MarginTopMm = 8.5,
        };

        Assert.Equal(24, layout.LabelsPerSheet);
        // The margins count on both sides: width (210 − 2 × 10 − 2 × 5) / 3 = 60 and height (297 −
        // 2 × 8.5 − 7 × 0) / 8 = 35.
        Assert.Equal(60.0, layout.ComputeLabelWidthMm(), 6);
        Assert.Equal(35.0, layout.ComputeLabelHeightMm(), 6);
        // Column 2, row 1 starts at 10 + 2 × (60 + 5) = 140 and 8.5 + 1 × (35 + 0) = 43.5.
        Assert.Equal((10 + 2 * 65.0, 8.5 + 35.0), layout.GetCellOrigin(2, 1, 60, 35));
    }
}
