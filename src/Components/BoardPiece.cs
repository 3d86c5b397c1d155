/*
 * Animates one board piece: MoveTo slides it linearly to a target over a fixed number of Update
 * ticks, and the kind of move that started it picks which event fires on arrival. SwapBegin,
 * CancelSwapBegin and Fall each set that kind, and when no target is in use the piece can drift
 * along Direction and Speed instead. Matched makes it shrink each tick until it calls Delete, and
 * decorations in _extras are updated and disposed along with it.
 */
using System.Windows;
using System.Windows.Controls;
using Liquid.Components;
using Liquid;
using System.Windows.Media;
using System.Collections.Generic;

namespace Jewel.Components
{
    public class BoardPiece : Collidable
    {
        public event GameVisualEventHandler SwapCompleteCheckMatches;
        public event GameVisualEventHandler SwapResetComplete;
        public event GameVisualEventHandler FallComplete;

        private TextBlock _test;

        private double _targetStepX = 0;
        private double _targetStepY = 0;
        private int _targetSteps = 0;
        /// <summary>
        /// These flags pick the arrival event; with both clear, arrival means the return from a
        /// cancelled swap.
        /// </summary>
        private bool _swapStart = false;
        private bool _falling = false;

        public int Type { get; set; }
        public bool UseTarget { get; set; }
        public double TargetX { get; set; }
        public double TargetY { get; set; }

        /// <summary>
        /// Grid cell at the start of the last swap, which the board uses to send the piece back.
        /// </summary>
        private int _swapStartGridX = 0;
        public int SwapStartGridX { get { return _swapStartGridX; } }
        private int _swapStartGridY = 0;
        public int SwapStartGridY { get { return _swapStartGridY; } }

        private bool _isMatched = false;

        public bool IsMatched { get { return _isMatched; } }

        private List<GameVisual> _extras = new List<GameVisual>();

        public BoardPiece(string image, int count,int frameDelay)
            : base(image, count, frameDelay)
        {
            Type = 0;
        }

        /// <summary>
        /// Disposes the decorations together with the piece.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            foreach (var item in _extras)
            {
                item.Dispose();
            }
            _extras.Clear();
        }

        public void SetSpark()
        {
        }

        /// <summary>
        /// Adds the eye decoration inside _main at a fixed offset and records it so Update and
        /// Dispose reach it.
        /// </summary>
        public void SetEyes()
        {
            FlameEye s = new FlameEye();
            s.x = 22 + 1;
            s.y = 25 + 1;
            _main.Children.Add(s);
            _extras.Add(s);
        }

        /// <summary>
        /// Saves the current cell in case the swap is cancelled and moves to the target cell in 6
        /// ticks, drawn at gridY - 1 because map row 0 is hidden.
        /// </summary>
        public void SwapBegin(int gridX, int gridY)
        {
            _swapStart = true;
            _swapStartGridX = GridX;
            _swapStartGridY = GridY;
            MoveTo(gridX * PathFindingMap.CellWidth, (gridY - 1) * PathFindingMap.CellHeight, 6);
        }

        /// <summary>
        /// Moves back in 8 ticks; with _swapStart cleared, arrival raises SwapResetComplete.
        /// </summary>
        public void CancelSwapBegin(int gridX, int gridY)
        {
            _swapStart = false;
            MoveTo(gridX * PathFindingMap.CellWidth, (gridY - 1) * PathFindingMap.CellHeight, 8); //reposition back!
        }

        /// <summary>
        /// Moves in 5 ticks to one cell height below the position SwapBegin would use for the same
        /// GridY.
        /// </summary>
        public void Fall()
        {
            _falling = true;
            MoveTo(GridX * PathFindingMap.CellWidth, GridY * PathFindingMap.CellHeight, 5);
        }

        /// <summary>
        /// Going from x 0 to 64 in 6 steps gives about 10.67 per tick, and the last tick snaps
        /// exactly to 64; steps must be above zero.
        /// </summary>
        public void MoveTo(double tx, double ty, int steps)
        {
            UseTarget = true;
            TargetX = tx;
            TargetY = ty;
            _targetSteps = steps;
            _targetStepX = (TargetX - x) / _targetSteps;
            _targetStepY = (TargetY - y) / _targetSteps;
        }

        public void Matched()
        {
            _isMatched = true;
        }

        public void SetTest(string s)
        {
            if (_test == null)
            {
                _test = new TextBlock();
                _main.Children.Add(_test);
            }
            _test.Text = s;
        }

        public override string ToString()
        {
            return this.Type.ToString();
        }

        public override void Update()
        {
            base.Update();


            if (UseTarget)
            {
                x += _targetStepX;
                y += _targetStepY;

                // On arrival the piece snaps to the target to drop rounding drift, then raises the
                // event for its kind of move, which the board must be subscribed to.
                if (--_targetSteps <= 0)
                {
                    UseTarget = false;
                    x = TargetX;
                    y = TargetY;    //snap to the point
                    if (_swapStart)
                    {
                        _swapStart = false;
                        SwapCompleteCheckMatches(this, new GameVisualEventArgs());
                    }
                    else if (_falling)
                    {
                        _falling = false;
                        FallComplete(this, new GameVisualEventArgs());
                    }
                    else
                    {
                        SwapResetComplete(this, new GameVisualEventArgs());
                    }
                }
            }
            else
            {
                if (Direction.X != 0 || Direction.Y != 0)
                {
                    //using spee.x/y to affect final speed allows for vertical and horizontal control
                    x += Direction.X * (Speed.X * SpeedMod);
                    y += Direction.Y * (Speed.Y * SpeedMod);
                }
            }


            // While matched, the scale drops by 0.2 each tick, and the piece deletes itself once
            // the scale is at or below 0.2.
            if (_isMatched)
            {
                this.ScaleTransform.ScaleX -= 0.2;
                this.ScaleTransform.ScaleY = this.ScaleTransform.ScaleX;
                if (ScaleTransform.ScaleX <= 0.2)
                {
                    Delete();
                }
            }
            foreach (var item in _extras)
            {
                item.Update();
            }
        }
    }
}
