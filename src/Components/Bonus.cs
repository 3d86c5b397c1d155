/*
 * Shows a floating score popup that rises one pixel per Update and alternates between two colours
 * from the application resources. It fades over its last ten ticks and calls Delete when its tick
 * count runs out.
 */
using Liquid;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Browser;

namespace Jewel.Components
{
    public class Bonus : GameVisual
    {
        private TextBlock _scoreText = new TextBlock();

        public double TextWidth { get { return _scoreText.ActualWidth; } }
        public double TextHeight { get { return _scoreText.ActualHeight; } }

        private int _ticksTillGone = 0;

        /// <summary>
        /// ticks is the lifetime in Update calls, and the text starts in the purple colour.
        /// </summary>
        public Bonus(int score, int ticks) : base("",0,1)
        {
            _scoreText.FontFamily = new FontFamily("Arial");
            _scoreText.FontSize = 20;
            _scoreText.Foreground = (Application.Current.Resources["BonusTextPurple"] as SolidColorBrush);
            _scoreText.Text = score.ToString() + " PTS";

            _ticksTillGone = ticks;

            _main.Children.Add(_scoreText);
            _main.Opacity = 1;

            _main.CacheMode = null;
        }

        public override void Dispose()
        {
            base.Dispose();

            _scoreText = null;
        }

        public override void Update()
        {
            if (_ticksTillGone > 0)
            {
                // Bit 3 of the tick count picks the colour, so with 20 ticks it shows purple from
                // 20 to 16, blue from 15 to 8 and purple from 7 to 1.
                if ((_ticksTillGone & 8) > 3)
                {
                    _scoreText.Foreground = (Application.Current.Resources["BonusTextBlue"] as SolidColorBrush);
                }
                else
                {
                    _scoreText.Foreground = (Application.Current.Resources["BonusTextPurple"] as SolidColorBrush);
                }

                // Fades linearly, from opacity 1.0 with 10 ticks left down to 0.1 with 1 tick
                // left.
                if (_ticksTillGone <= 10)
                {
                    _main.Opacity = _ticksTillGone * 0.1;
                }

                y--;

                if (--_ticksTillGone == 0)
                {
                    Delete();
                }
            }
        }
    }
}
