/*
 * Describes a grid cell by row, column, selection state, title flag and text. Row and Column start
 * at 0. A derived cell type adds a link back to a parent cell plus four float coordinates.
 */
namespace Ralmefen.DNA.Base.Models
{
    public class Cell
    {
        public int Row { get; set; } = 0;
        public int Column { get; set; } = 0;
        public SelectLevels SelectLevel { get; set; }
        public bool IsSelectedPreviously { get; set; }
        public bool IsFirstCell { get; set; }
        public bool IsTitle { get; set; }
        public string Text { get; set; }
        public string SpecialText { get; set; }
        public bool Overflowed { get; set; }

    }

    /// <summary>
    /// Adds ParentCell and the X1, Y1, X2, Y2 float coordinates to an ordinary cell.
    /// </summary>
    public class SmallerGridCell : Cell
    {
        public Cell ParentCell { get; set; }
        public float X1 { get; set; }
        public float Y1 { get; set; }
        public float X2 { get; set; }
        public float Y2 { get; set; }
    }
}
