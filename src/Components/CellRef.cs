using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Jewel.Components
{
    /// <summary>
    /// Path-finding node. Parent links lead back to the start cell, and FCost is recomputed from
    /// GCost and HCost on each read.
    /// </summary>
    public class CellRef
    {
        public int Index { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public CellRef Parent { get; set; }
        public int GCost { get; set; }
        public int HCost { get; set; }
        // The tick the cell was created on - for memory management
        public int TickCreated { get; set; }
        // F = G + H
        public int FCost { get { return GCost + HCost; } }

        public CellRef()
        {
            Index = 0;
            X = 0;
            Y = 0;
            Parent = null;
            GCost = 0;
            HCost = 0;
            TickCreated = 0;
        }

        // Used in level construction
        public CellRef(int x, int y)
        {
            this.X = x;
            this.Y = y;
            TickCreated = 0;
        }

        // Used to construct new cell from scratch
        public CellRef(CellRef parent, int index, int x, int y, int gCost, int hCost)
        {
            this.Parent = parent;
            this.Index = index;
            this.X = x;
            this.Y = y;
            this.GCost = gCost;
            this.HCost = hCost;
            TickCreated = 0;
        }

        // Copy
        public CellRef(CellRef source)
        {
            // Shares the source's Parent node rather than copying the chain, and resets
            // TickCreated to 0.
            Parent = source.Parent;
            Index = source.Index;
            X = source.X;
            Y = source.Y;
            GCost = source.GCost;
            HCost = source.HCost;
            TickCreated = 0;
        }

        /// <summary>
        /// Recurses up the whole parent chain and unlinks every ancestor, so any other node sharing
        /// those ancestors loses its path too.
        /// </summary>
        public void Dispose()
        {
            if (Parent != null)
            {
                Parent.Dispose();
            }
            Parent = null;
        }

        /// <summary>
        /// Return list of cell refs from 1st point going backwards to starting point
        /// </summary>
        /// <returns></returns>
        public List<CellRef> GetPath()
        {
            List<CellRef> results = new List<CellRef>();
            CellRef path = this;
            while (path != null)
            {
                // Update creation time so we don't kill it
                path.TickCreated = Common.Ticks;
                // Inserting at the front leaves the list ordered from the root (the node with no
                // parent) to this cell.
                results.Insert(0, path);
                path = path.Parent;
            }
            return results;
        }

        public override string ToString()
        {
            return X.ToString() + "," + Y.ToString();
        }
    }
}
