/*
 * Represents a board platform as a Sprite whose pixels are stamped once into a SandSprite. When
 * built from resource URLs it also carries separate Image and Underlay controls placed on a Canvas
 * at the sprite's position. Update does the one-time blit, guarded by a flag that Reset clears,
 * then repositions the overlay images on each call. Every constructor sets both direction fields
 * to zero, so a new platform reports IsStatic.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;


namespace Jewel.Components
{
    public class Platform : Sprite
    {
        public int DirX { get; set; }
        public int DirY { get; set; }
        public int MinX { get; set; }
        public int MaxX { get; set; }

        public Image Image { get; set; }
        public Image Underlay { get; set; }

        public Grid Preview { get; set; }
        public bool IsDestructable { get; set; }

        /// <summary>
        /// A platform is static only while both direction components are zero.
        /// </summary>
        public bool IsStatic { get { return (DirX == 0 && DirY == 0); } }
        /// <summary>
        /// Forwards to Image, so Image must be set; the bitmap and copy constructors don't set it.
        /// </summary>
        public Visibility Visibility 
        { 
            get { return Image.Visibility; }
            set { Image.Visibility = value; }
        }
        public double FadeoutTimer { get; set; }
        public int UnderlayIndex { get; set; }

        public int AutoFadeout { get; set; }

        public string OriginalURL { get; set; }

        public event GameVisualEventHandler Fadeout;
        public event GameVisualEventHandler Fadedout;

        private WriteableBitmap _imageBitmap;
        private WriteableBitmap _underlayBitmap;

        private bool _rendered = false;
        private string _visualURL = String.Empty;
        private string _underlayURL = String.Empty;

        private int _slowTimer = 0;

        /// <summary>
        /// gridX and gridY are multiplied by 8, so gridX 3 places the sprite at X 24; the overlay
        /// images are loaded from the two URLs.
        /// </summary>
        public Platform(string url, string visualURL, string underlayURL, int gridX, int gridY)
            : base(url)
        {
            RemoveAllAlphaPixels();

            OriginalURL = url;

            X = gridX * 8;
            Y = gridY * 8;

            DirX = 0;
            DirY = 0;
            MinX = 0;
            MaxX = 500;

            IsDestructable = true;

            FadeoutTimer = 0;
            AutoFadeout = 0;

            SetupOverlay(visualURL, underlayURL);
        }

        /// <summary>
        /// Uses x and y as given, without grid scaling, and loads no overlay images; the bitmap can
        /// be converted to black and white first.
        /// </summary>
        public Platform(WriteableBitmap bmp, int x, int y, bool convertToBW)
            : base(bmp)
        {
            if (convertToBW) { ConvertToBW(); }
            RemoveAllAlphaPixels();

            X = x;
            Y = y;

            DirX = 0;
            DirY = 0;
            MinX = 0;
            MaxX = 500;

            IsDestructable = true;
        }

        /// <summary>
        /// Takes the other platform's Bitmap, OriginalURL and position but not its overlays or fade
        /// settings, and does not call RemoveAllAlphaPixels.
        /// </summary>
        public Platform(Platform platform)
            : base(platform.Bitmap)
        {
            OriginalURL = platform.OriginalURL;

            X = platform.X;
            Y = platform.Y;

            DirX = 0;
            DirY = 0;
            MinX = 0;
            MaxX = 500;

            IsDestructable = true;
        }

        /// <summary>
        /// Clears the rendered flag so the next Update blits the sprite into the SandSprite again.
        /// </summary>
        public void Reset()
        {
            _rendered = false;            
        }

        /// <summary>
        /// Each non-empty URL is read as a relative application resource and decoded at once
        /// (BitmapCreateOptions.None) into a WriteableBitmap shown by an unstretched Image. An
        /// empty visualURL leaves Image as it was, while an empty underlayURL clears Underlay.
        /// </summary>
        public void SetupOverlay(string visualURL, string underlayURL)
        {
            BitmapImage bi = new BitmapImage();
            bi.CreateOptions = BitmapCreateOptions.None;
            Stream stream;
            Image img;

            // Create ImageSource from a BitmapImage.
            if (visualURL.Length > 0)
            {
                stream = Application.GetResourceStream(new Uri(visualURL, UriKind.Relative)).Stream;
                bi.SetSource(stream);
                stream.Close();
                _imageBitmap = new WriteableBitmap(bi);
                img = new Image();
                img.Source = _imageBitmap;
                img.Stretch = Stretch.None;
                Image = img;
            }

            if (underlayURL.Length > 0)
            {
                bi = new BitmapImage();
                bi.CreateOptions = BitmapCreateOptions.None;
                stream = Application.GetResourceStream(new Uri(underlayURL, UriKind.Relative)).Stream;
                bi.SetSource(stream);
                stream.Close();
                _underlayBitmap = new WriteableBitmap(bi);
                img = new Image();
                img.Source = _underlayBitmap;
                img.Stretch = Stretch.None;
                Underlay = img;
            }
            else
            {
                Underlay = null;
                _underlayBitmap = null;
            }

            _visualURL = visualURL;
            _underlayURL = underlayURL;
        }

        public override void Dispose()
        {
            base.Dispose();

            _imageBitmap = null;
            _underlayBitmap = null;

            Image = null;
            Underlay = null;
            Preview = null;
        }

        /// <summary>
        /// Blits into the source only on the first call after construction or Reset; the overlays
        /// are moved on every call so they follow X and Y.
        /// </summary>
        public override void Update(SandSprite source)
        {
            if (!_rendered)
            {          
                source.BlitAndStore(X, Y, this, Sprite.BitmapMaskColor, Sprite.NonMaskColor); 
                _rendered = true;
            }

            if (Image != null)
            {
                Canvas.SetLeft(Image, this.X);
                Canvas.SetTop(Image, this.Y);
            }

            if (Underlay != null)
            {
                Canvas.SetLeft(Underlay, this.X);
                Canvas.SetTop(Underlay, this.Y);
            }
        }
    }
}
