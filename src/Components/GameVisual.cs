/*
 * Provides a canvas-based sprite that owns an inner canvas holding one Image per animation frame.
 * Rotation and scale are applied to that inner canvas only. Frames maps each update to an image
 * index, repeating an index to hold a frame longer. Update first moves the sprite and then
 * advances the frame. Move asks CanElementMove subscribers to approve or change the proposed
 * position, and applies nothing when no handler is attached. Width and Height come from the images
 * as they open, so they are not known right after construction.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Jewel.Components
{
    public class GameVisual : Canvas
    {
        public string ID { get; set; }

        // Transforms
        public ScaleTransform ScaleTransform { get; set; }
        public RotateTransform RotationTransform { get; set; }

        // Animation flags
        public PlayState PlayState { get; set; }
        public LoopState LoopState { get; set; }

        // Frames
        public List<int> Frames { get; set; }
        public int CurrentFrame { get; set; }
        public int Index { get; set; }
        protected int MoveSteps { get; set; }
        
        // The inner potentially animated
        protected Canvas _main = new Canvas();
        /// <summary>
        /// Hides or shows only the frame images, while the outer canvas keeps its own visibility.
        /// </summary>
        public Visibility MainCanvasVisibility
        {
            get
            {
                return _main.Visibility;
            }
            set
            {
                _main.Visibility = value;
            }
        }

        // The height of the shadow offset
        public double ShadowOffset { get; set; }

        // The visual's shadow opacity
        public double ShadowOpacity { get; set; }

        // Center cords of visual
        public Point Center
        { 
            get 
            { 
                // Width and Height are filled in from the bitmap when an image opens; until then
                // this point uses their unset values.
                return new Point(this.x + (this.Width * 0.5), this.y + (this.Height * 0.5)); 
            } 
        }

        // Position

        public virtual double x
        {
            get { return _x; }
            // NaN values are ignored, and Canvas.SetLeft is called only when the value actually
            // changes.
            set
            {
                if (double.IsNaN(value))
                {
                    return;
                }
                if (_x != value)
                {
                    _x = value;
                    Canvas.SetLeft(this, value);
                }
            }
        }

        public virtual double y
        {
            get { return _y; }
            set
            {
                if (double.IsNaN(value))
                {
                    return;
                }
                if (_y != value)
                {
                    _y = value;
                    Canvas.SetTop(this, value);
                }
            }
        }

        public int z
        {
            get { return _z; }
            set
            {
                if (_z != value)
                {
                    _z = value;
                    Canvas.SetZIndex(this, value);
                }
            }
        }

        public virtual double Rotation
        {
            get { return _rotation; }
            // The angle is normalized before it is compared, so 370 is stored as 10. It drives
            // RotationTransform, which belongs to the inner canvas, so only the frame images
            // rotate.
            set
            {
                double val = Common.NormalizeAngle(value);
                if (_rotation != val)
                {
                    _rotation = val;
                    RotationTransform.Angle = _rotation;
                }
            }
        }

        // Speed / Vector of direction

        public Point Direction { get; set; }

        public Point Speed { get; set; }

        public double SpeedMod { get; set; }

        public double TurningSpeed { get; set; }

        // Optional point collision polygon properties if round shape is not sufficient

        public Point[] CollisionPoints { get; set; }

        // Data

        public int Wait { get; set; }

        public string OriginalImageString { get; set; }

        public bool UpdateThisTurn { get; set; }

        public bool SmallUpdateThisTurn { get; set; }

        // Collision test scale - rounded shapes have 100% (1.0)
        public double HitTestScaleMod { get; set; }

        // Events you cna wire up to a visual element

        public event GameVisualEventHandler CanElementMove;

        public event GameVisualEventHandler RemoveElement;

        // Private variables
        private double _x = 0;
        private double _y = 0;
        private int _z = 0;
        private double _rotation = 0;

        /// <summary>
        /// ResetVisual loads the frame images before the transform group is built, and Reset runs
        /// last so directional state starts cleared.
        /// </summary>
        public GameVisual(string image, int count, int frameDelay)
        {
            _main = new Canvas();

            // Rotation of main should be applied - not visual
            _main.RenderTransform = new RotateTransform();

            this.Children.Add(_main);

            this.OriginalImageString = image;

            this.CollisionPoints = null;

            this.MoveSteps = 1;

            // Always have one frame loaded

            Frames = new List<int>();
            CurrentFrame = 0;
            PlayState = PlayState.Forward;
            LoopState = LoopState.PlayOnce;

            ScaleTransform = new ScaleTransform();

            RotationTransform = new RotateTransform();

            Wait = 0;

            Index = 0;

            ShadowOffset = 0;

            SpeedMod = 1.0;

            HitTestScaleMod = 1.0;

            // Set up animation
            this.ResetVisual(image, count, frameDelay);


            // Apply all our transforms now in our final transform group
            TransformGroup tg = new TransformGroup();
            // Rotation is applied before scale. This group replaces the RotateTransform set
            // earlier, and Dispose expects the inner canvas to hold a TransformGroup.
            tg.Children.Add(RotationTransform);
            tg.Children.Add(ScaleTransform);
            _main.RenderTransform = tg;

            this._main.CacheMode = new BitmapCache();

            // The visual might vary according to the derived class
            this.Reset();
        }

        /// <summary>
        /// Resets the frame, scale and rotation, and makes child 0 the only visible image, assuming
        /// child 0 is the first frame. PlayState, LoopState and Wait keep their values.
        /// </summary>
        public virtual void Recycle()
        {
            CurrentFrame = 0;

            ScaleTransform.ScaleX = 1.0;
            ScaleTransform.ScaleY = 1.0;

            Rotation = 0;

            this.Visibility = System.Windows.Visibility.Visible;

            for (int i = 0; i < _main.Children.Count; i++)
            {
                if (i == 0)
                {
                    _main.Children[i].Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    _main.Children[i].Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        // Clears and resets the sprite to the spcified image with new frame animations
        public void ResetVisual(string image, int count, int frameDelay)
        {
            // Clearing the children and Frames together keeps each index in Frames pointing at the
            // matching image. An empty image name leaves no frames, so UpdateFrame returns at
            // once. Files are named image_1.png through image_count.png; for example "images/eye"
            // with count 1 loads "images/eye_1.png".
            _main.Children.Clear();
            // Always have one frame cleared

            Frames = new List<int>();
            CurrentFrame = 0;
            PlayState = PlayState.Forward;
            LoopState = LoopState.PlayOnce;
            Wait = 0;
            if (image.Length == 0)
            {
                return;
            }
            // Add images to images list and main canvas for frames
            for (int i = 1; i <= count; i++)
            {
                Image img = AddImage(image + "_" + i.ToString() + ".png", false);

                // Only 1st frame is visible at this point
                if (i == 1)
                {
                    img.Visibility = System.Windows.Visibility.Visible;
                }
            }

            // Add one time animation 
            Add1TimeAnimation(count, frameDelay);
        }

        /// <summary>
        /// Appends rather than replaces. With count 3 and frameDelay 2, Frames becomes [0, 0, 1, 1,
        /// 2, 2], so each image shows for two updates. A frameDelay of 0 adds nothing.
        /// </summary>
        public void Add1TimeAnimation(int count, int frameDelay)
        {
            for (int i = 0; i < count; i++)
            {
                for (int w = 0; w < frameDelay; w++)
                {
                    Frames.Add(i);
                }
            }
        }

        // Reset the visual with the existing frames
        public virtual void Reset()
        {
            // Reset directional vectors
            Direction = new Point();
            Speed = new Point();
            TurningSpeed = 1.0f;
            UpdateThisTurn = true;
        }

        // Move and update sprite visual automatically
        public virtual void Update()
        {
            Move();
            UpdateFrame();
        }

        // Update the animation frames
        public virtual void UpdateFrame()
        {
            // Frames holds indices into the inner canvas's children. Each nonzero Wait costs one
            // update without advancing. At the end of the list, play either loops or switches to
            // Stopped, and in the Stopped state no case matches, so the frame stays put.
            if (Frames.Count == 0) return;

            UIElement oldFrame = _main.Children[Frames[CurrentFrame]];

            // If we are waiting (->0), don't play next frame
            if (Wait == 0)
            {
                switch (PlayState)
                {
                    case PlayState.Forward:
                        if (CurrentFrame < Frames.Count - 1)
                        {
                            CurrentFrame++;
                        }
                        else
                        {
                            if (LoopState == LoopState.Loop)
                            {
                                CurrentFrame = 0;
                            }
                            else
                            {
                                this.PlayState = PlayState.Stopped;
                            }
                        }
                        break;
                    case PlayState.Backward:
                        if (CurrentFrame > 0)
                        {
                            CurrentFrame--;
                        }
                        else
                        {
                            if (LoopState == LoopState.Loop)
                            {
                                CurrentFrame = Frames.Count - 1;
                            }
                            else
                            {
                                this.PlayState = PlayState.Stopped;
                            }
                        }
                        break;
                }
            }
            else
            {
                Wait--;
                // Clamps a Wait that was set negative, so it never counts below zero.
                if (Wait < 0)
                {
                    Wait = 0;
                }
            }

            UIElement newFrame = _main.Children[Frames[CurrentFrame]];

            // Only update visual state if changed
            if (oldFrame != newFrame)
            {
                oldFrame.Visibility = System.Windows.Visibility.Collapsed;
                newFrame.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Moves only when Direction is nonzero and a CanElementMove handler is attached. With x =
        /// 10, Direction.X = 1, Speed.X = 2 and SpeedMod = 1.5, the proposed x is 13. The handler
        /// may set Cancel to keep the old position, or rewrite NewPosition to move somewhere else.
        /// </summary>
        public virtual void Move()
        {
            // Only proceed if moving
            if (Direction.X != 0 || Direction.Y != 0)
            {
                GameVisualEventArgs e = new GameVisualEventArgs();
                if (CanElementMove != null)
                {
                    e.NewPosition = new Point(x + (Direction.X * (Speed.X * SpeedMod)), y + (Direction.Y * (Speed.Y * SpeedMod)));
                    CanElementMove(this, e);

                    if (!e.Cancel)
                    {
                        x = e.NewPosition.X;
                        y = e.NewPosition.Y;
                    }
                }
            }
        }

        /// <summary>
        /// Moves directly by the given number of steps, bypassing CanElementMove and ignoring
        /// SpeedMod.
        /// </summary>
        public virtual void Move(int steps)
        {
            // Only proceed if moving
            if (Direction.X != 0 || Direction.Y != 0)
            {
                x += (Direction.X * steps * Speed.X);
                y += (Direction.Y * steps * Speed.Y);
            }
        }

        /// <summary>
        /// Steps back by one unscaled step, so it exactly undoes Move() only when SpeedMod is 1.
        /// </summary>
        public virtual void MoveReverse()
        {
            // Only proceed if moving
            if (Direction.X != 0 || Direction.Y != 0)
            {
                x += (-Direction.X * Speed.X);
                y += (-Direction.Y * Speed.Y);
            }
        }

        /// <summary>
        /// New images start collapsed. Prepending inserts at child 0, which shifts the index of
        /// every image already referenced by Frames.
        /// </summary>
        public Image AddImage(string image, bool prepend)
        {
            BitmapImage bitmap = new BitmapImage(new Uri(image, UriKind.RelativeOrAbsolute));

            Image img1 = new Image()
            {
                Source = bitmap,
                Stretch = System.Windows.Media.Stretch.None,
                Visibility = Visibility.Collapsed
            };

            // Each image's ImageOpened handler sets the sprite's size, and then both handlers are
            // detached.
            img1.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(img1_ImageFailed);
            img1.ImageOpened += new EventHandler<RoutedEventArgs>(bitmap_ImageOpened);

            if (!prepend)
            {
                _main.Children.Add(img1);
            }
            else
            {
                _main.Children.Insert(0, img1);
            }

            return img1;
        }

        private void img1_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("Image load failed: " + OriginalImageString);
        }

        /// <summary>
        /// Raises RemoveElement only; removing the sprite from its parent is left to the
        /// subscriber.
        /// </summary>
        public void Delete()
        {
            if (RemoveElement != null)
            {
                RemoveElement(this, new GameVisualEventArgs());
            }
        }

        // Called whenever our size changed. Used to set pivot height.
        protected virtual void OnSizeChanged()
        {

        }

        /// <summary>
        /// Orders sprites by row and then by column: y = 2 and x = 5 give z-index 39. It writes the
        /// z-index directly, so the value the z property returns is not changed.
        /// </summary>
        public virtual void UpdateZ()
        {
            Canvas.SetZIndex(this, (int)((this.y * 17) + this.x));
        }

        public override string ToString()
        {
            return ID;
        }

        /// <summary>
        /// Casts the transform group before nulling it. Afterwards ScaleTransform,
        /// RotationTransform and the inner canvas are null, so Recycle, Update and Rotation can no
        /// longer be used.
        /// </summary>
        public virtual void Dispose()
        {
            _main.CacheMode = null;
            _main.Children.Clear();
            Frames.Clear();
            CollisionPoints = null;
            this.Children.Clear();

            ((TransformGroup)_main.RenderTransform).Children.Clear();
            _main.RenderTransform = null;

            _main = null;
            ScaleTransform = null;
            RotationTransform = null;
        }

        /// <summary>
        /// Only hides the sprite; Recycle makes it visible again.
        /// </summary>
        public virtual void PrepareForRecycling()
        {
            // Hide visual
            this.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs once for each frame image, so the sprite's size comes from whichever image opens
        /// last. The render origin is centred so rotation and scale pivot on the middle, and both
        /// handlers are then removed so each image is handled only once.
        /// </summary>
        private void bitmap_ImageOpened(object sender, RoutedEventArgs e)
        {
            Image img1 = (Image)sender;

            // Set size according to image it is based on
            BitmapImage bitmap = (BitmapImage)img1.Source;

            this.Width = bitmap.PixelWidth;
            this.Height = bitmap.PixelHeight; 

            _main.Width = bitmap.PixelWidth;
            _main.Height = bitmap.PixelHeight;

            _main.RenderTransformOrigin = new Point(0.5, 0.5);
            ScaleTransform.CenterX = 0;
            ScaleTransform.CenterY = 0;

            OnSizeChanged();

            img1.ImageFailed -= img1_ImageFailed;
            img1.ImageOpened -= bitmap_ImageOpened;
        }
    }

    // Delegate
    public delegate void GameVisualEventHandler(object sender, GameVisualEventArgs e);

    /// <summary>
    /// Move fills NewPosition and reads Cancel and NewPosition back after the CanElementMove
    /// handlers have run.
    /// </summary>
    public class GameVisualEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public Point Direction { get; set; }
        public Point NewPosition { get; set; }
        public Point Offset { get; set; }
        public bool UseNewPosition { get; set; }
        public bool ForcedCheck { get; set; }
        public object Source { get; set; }
        public int Index { get; set; }

        public GameVisualEventArgs()
        {
            Cancel = false;
            NewPosition = new Point();
            ForcedCheck = false;
        }

        /// <summary>
        /// Chains to the default constructor, so Cancel and ForcedCheck start false before the
        /// target is set.
        /// </summary>
        public GameVisualEventArgs(Point target)
            : this()
        {
            NewPosition = target;
        }
    }
}
