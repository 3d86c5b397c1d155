/*
 * Runs a looping spark animation that flashes at random intervals. Each Update counts
 * _ticksTillNext down and raises BeginPlay at zero. Play shows the spark for eight ticks while its
 * opacity steps by 0.1 within 0.2 to 1, then Update hides it and schedules the next BeginPlay 1 to
 * 20 ticks later.
 */
using System;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Browser;
using System.Windows;
using System.Windows.Media;

namespace Jewel.Components
{
    public class Spark : GameVisual
    {
        private int _index;
        public Spark()
            : base("images/spark", 4, 2)
        {

            _opacityAnimate = 0.01;
            LoopState = LoopState.Loop;
            PlayState = PlayState.Forward;
            // The first flash comes 1 to 1000 ticks after creation, so sparks start at different
            // times.
            _ticksTillNext = Common.Random.Next(1000) + 1;
            Visibility = Visibility.Collapsed;
            _index = Common.NextUnitIndex;
            _main.CacheMode = null;

        }


        public event GameVisualEventHandler BeginPlay;

        private double _opacityAnimate = 0;
        private int _ticksTillNext = 100;
        private int _ticksPlaying = 0;



        public void Play(double baseX, double baseY)
        {
            Visibility = Visibility.Visible;
            CurrentFrame = 0;
            PlayState = PlayState.Forward;
            Opacity = 0;
            _ticksPlaying = 8;
            _opacityAnimate = 0.1;
            // Offsets by half the size plus a random -9 to 10 pixels, because Next(20) returns 0
            // to 19.
            x = baseX + ((Width * 0.5) + (10 - Common.Random.Next(20)));
            y = baseY + ((Height * 0.5) + (10 - Common.Random.Next(20)));
            if (_index == 1)
            {
            }
        }
        public override void Update()
        {
            if (_index == 1)
            {
            }
            if (_ticksTillNext > 0)
            {
                if (--_ticksTillNext == 0)
                {
                    // The event is invoked directly, so a handler must be attached before the
                    // countdown ends.
                    BeginPlay(this, null);
                }
            }
            UpdateFrame();
            if (_ticksPlaying > 0)
            {
                if (--_ticksPlaying == 0)
                {
                    _ticksTillNext = Common.Random.Next(20) + 1;
                    Visibility = Visibility.Collapsed;
                }
                // Starting from 0 after Play, the first two ticks clamp to 0.2 and flip the step
                // twice. Opacity then rises 0.1 per tick to about 0.8 on the eighth tick, which
                // hides the spark.
                Opacity += _opacityAnimate;
                if (Opacity >= 1)
                {
                    _opacityAnimate = -_opacityAnimate;
                    Opacity = 1;
                }
                else if (Opacity <= 0.2)
                {
                    _opacityAnimate = -_opacityAnimate;
                    Opacity = 0.2;
                }

            }
        }
    }
}
