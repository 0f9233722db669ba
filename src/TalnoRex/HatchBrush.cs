/*
 * Fills a rectangle on a PDF page with a grid of outlined diamonds, drawing a solid background
 * fill first only when that colour is not fully transparent.
 */
using PdfSharp.Drawing;

namespace TalnoRex;

public class HatchBrush
{
    private readonly XColor _foregroundColor;

    private readonly XColor _backgroundColor;

    public HatchBrush(XColor foregroundColor, XColor backgroundColor)
    {
        _foregroundColor = foregroundColor;
        _backgroundColor = backgroundColor;
    }

    public void DrawOutlinedDiamondPattern(XGraphics graphics, XRect rect, double cellSize)
    {
        if (_backgroundColor.A > 0.0)
        {
            XBrush brush = new XSolidBrush(_backgroundColor);
            graphics.DrawRectangle(brush, rect);
        }

        XPen forePen = new XPen(_foregroundColor, 1.0);
        // Saving before the clip lets Restore remove the clip, so later drawing on the same
        // graphics is not confined to rect.
        XGraphicsState state = graphics.Save();
        graphics.IntersectClip(rect);
        double halfCell = cellSize / 2.0;
        // Both loops run one cell past the edges so that border cells are drawn whole and then
        // trimmed by the clip; a rect 10 wide with cellSize 4 gets columns at 0, 4, 8 and 12.
        for (double y = rect.Top; y < rect.Bottom + cellSize; y += cellSize)
        {
            for (double x = rect.Left; x < rect.Right + cellSize; x += cellSize)
            {
                double centerX = x + halfCell;
                double centerY = y + halfCell;
                // The lines join the midpoints of the cell's sides, so adjacent diamonds meet at
                // shared points.
                graphics.DrawLine(forePen, centerX - halfCell, centerY, centerX, centerY - halfCell);
                graphics.DrawLine(forePen, centerX, centerY - halfCell, centerX + halfCell, centerY);
                graphics.DrawLine(forePen, centerX + halfCell, centerY, centerX, centerY + halfCell);
                graphics.DrawLine(forePen, centerX, centerY + halfCell, centerX - halfCell, centerY);
            }
        }
        graphics.Restore(state);
    }
}
