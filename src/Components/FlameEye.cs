/*
 * Draws a single-frame eye sprite whose opacity pulses between 0.2 and 1.0 in steps of 0.02, one
 * step per Update.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Jewel.Components
{
    /// <summary>
    /// A flame with a glowing eye
    /// </summary>
    public class FlameEye : GameVisual
    {
        public FlameEye()
            : base("images/eye", 1, 1)
        {
            // Initialize opacity direction
            _opacityAnimate = 0.02;
        }

        private double _opacityAnimate = 0.0;

        /// <summary>
        /// Overrides Update without calling the base, so the sprite neither moves nor advances
        /// frames. It reverses direction and clamps at each bound.
        /// </summary>
        public override void Update()
        {
            this.Opacity += _opacityAnimate;
            if (this.Opacity >= 1.00)
            {
                _opacityAnimate = -_opacityAnimate;
                this.Opacity = 1.00f;
            }
            else if (this.Opacity <= 0.20)
            {
                _opacityAnimate = -_opacityAnimate;
                this.Opacity = 0.20f;
            }
        }
    }
}
