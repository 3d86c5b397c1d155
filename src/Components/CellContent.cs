/*
 * Holds one map cell: the kind of grid element it is and, for objects, the piece in it.
 */
using System;
using System.Windows;

namespace Jewel.Components
{
    public class CellContent
    {
        public GridElement Type { get; set; }
        public BoardPiece Content { get; set; }

        public CellContent(GridElement type, BoardPiece content)
        {
            this.Type = type;
            this.Content = content;
        }

        public void Dispose()
        {
            Content = null;
        }

        /// <summary>
        /// Returns a new empty cell on every call, so a cell can be changed in place without
        /// affecting any other.
        /// </summary>
        public static CellContent Empty()
        {
            return new CellContent(GridElement.Empty, null);
        }

        public override string ToString()
        {
            return Type.ToString();
        }
    }
}
