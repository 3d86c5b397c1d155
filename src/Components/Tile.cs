/*
 * Tile is a collidable grid piece shown as a bitmap. It starts half transparent, and after FadeIn
 * each Update call raises its opacity until it is fully opaque. The enums name play, loop and grid
 * states.
 */
using System;
using System.Windows;
using Liquid;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media;

namespace Jewel.Components
{
    public enum LoopState
    {
        PlayOnce,
        Loop
    }

    public enum PlayState
    {
        Stopped,
        Forward,
        Backward
    }

    public enum GridElement
    {
        Empty = 0,
        Object = 1,
        Block = 2
    }

    public class Tile:Collidable
    {
        int _fadeInTimer = 0;
        bool _fadeIn = false;

        public Tile(WriteableBitmap baseImage, string image, int count, int frameDelay)
            : base("", count, frameDelay)
        {
            // At 0.02 per Update, fading from 0.5 to 1 takes 25 updates.
            this.Opacity = 0.5;

            var tileImage = new Image()
            {
                Source = baseImage,
                Stretch = Stretch.None,
                CacheMode = new BitmapCache()
            };

            // Index 0 puts the image behind any children the base already added.
            this.Children.Insert(0, tileImage);
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public void FadeIn()
        {
            // The fade starts after 10 updates plus a random number of updates.
            _fadeInTimer = 10 + Common.Random.Next(50);
        }

        public override void Update()
        {
            // Counts down only while positive, so a zero timer means no fade is pending.
            if (_fadeInTimer > 0 && --_fadeInTimer == 0)
            {
                _fadeIn = true;
            }

            if (_fadeIn)
            {
                this.Opacity += 0.02;

                // Clamps at 1 so small step overshoot never leaves the opacity above full.
                if (this.Opacity >= 1)
                {
                    this.Opacity = 1;
                    _fadeIn = false;
                }
            }
        }
    }
}
