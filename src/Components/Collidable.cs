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
                return (int)Math.Round(this.x / 64); 
            }
            set
            {
                this.x = value * 64;
            }
        }
        public int GridY
        {
            get
            {
                return (int)Math.Round((this.y + 64.0f) / 64); 
            }
            set
            {
                this.y = (value * 64) - 64;
            }
        }

        // Create a new collidable
        public Collidable(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
        }
    }
}
