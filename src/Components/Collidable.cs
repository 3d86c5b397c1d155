/*
 * Gives a sprite a grid-cell position by converting between pixel coordinates and cells of the
 * path-finding map's size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Jewel.Components
{
    public class Collidable : GameVisual
    {
        public int GridX
        {
            get
            { 
                return (int)Math.Round(this.x / PathFindingMap.CellWidth); 
            }
            set
            {
                this.x = value * PathFindingMap.CellWidth;
            }
        }
        public int GridY
        {
            get
            {
                // The sprite sits one cell above its row: with a cell height of 20, setting GridY
                // to 3 puts y at 40, and y of 40 reads back as (40 + 20) / 20 = 3.
                return (int)Math.Round((this.y + PathFindingMap.CellHeight) / PathFindingMap.CellHeight); 
            }
            set
            {
                this.y = (value * PathFindingMap.CellHeight) - PathFindingMap.CellHeight;
            }
        }

        // Create a new collidable
        public Collidable(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
        }
    }
}
