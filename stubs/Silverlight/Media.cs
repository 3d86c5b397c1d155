// Stand-in for Silverlight's System.Windows.Media, .Imaging and .Animation: brushes and transforms keep their values,
// bitmaps hold real ARGB pixels, and storyboards run on the plug-in's frame clock.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Silverlight;
using StbImageSharp;

namespace System.Windows.Media
{
    public enum Stretch
    {
        None
    }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
        public static Color Yellow { get { return Color.FromArgb(255, 255, 255, 0); } }
    }

    public class Brush : DependencyObject
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public class FontFamily
    {
        public FontFamily(string familyName)
        {
            Source = familyName;
        }

        public string Source { get; private set; }
    }

    public class Transform : DependencyObject
    {
    }

    public class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public class RotateTransform : Transform
    {
        public double Angle { get; set; }
    }

    public class TransformCollection : Collection<Transform>
    {
    }

    public class TransformGroup : Transform
    {
        public TransformCollection Children { get; } = new TransformCollection();
    }

    public class Geometry : DependencyObject
    {
    }

    public class RectangleGeometry : Geometry
    {
        public Rect Rect { get; set; }
    }

    public class CacheMode : DependencyObject
    {
    }

    public class BitmapCache : CacheMode
    {
    }

    public class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions
    {
        None
    }

    public class BitmapSource : ImageSource
    {
        // ARGB, one int a pixel, row by row
        internal int[] _pixels = new int[0];

        public int PixelWidth { get; internal set; }
        public int PixelHeight { get; internal set; }

        public void SetSource(Stream streamSource)
        {
            // StbImageSharp decodes more than JPEG and PNG, so a file that Silverlight would
            // refuse may load here.
            ImageResult image = ImageResult.FromStream(streamSource, ColorComponents.RedGreenBlueAlpha);
            PixelWidth = image.Width;
            PixelHeight = image.Height;
            _pixels = new int[image.Width * image.Height];
            byte[] d = image.Data;
            for (int i = 0; i < _pixels.Length; i++)
            {
                // These are straight, not premultiplied, ARGB values; Silverlight's
                // WriteableBitmap.Pixels hold premultiplied ARGB, so a half-transparent pixel
                // reads differently here.
                _pixels[i] = (d[i * 4 + 3] << 24) | (d[i * 4] << 16) | (d[i * 4 + 1] << 8) | d[i * 4 + 2];
            }
        }
    }

    public class BitmapImage : BitmapSource
    {
        // Why the file could not be loaded, if it could not
        internal Exception _error;

        public BitmapImage()
        {
        }

        // A relative address names a file beside the application, as the XAP's files were
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
            // The file is read at once, inside the constructor; Silverlight's BitmapImage loads
            // its address asynchronously.
            try
            {
                string path = uriSource.IsAbsoluteUri ? uriSource.LocalPath : Path.Combine(AppContext.BaseDirectory, uriSource.OriginalString);
                using (Stream stream = File.OpenRead(path))
                {
                    SetSource(stream);
                }
            }
            catch (Exception ex)
            {
                _error = ex;
            }
        }

        public Uri UriSource { get; private set; }
        public BitmapCreateOptions CreateOptions { get; set; }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            _pixels = new int[pixelWidth * pixelHeight];
        }

        public WriteableBitmap(BitmapSource source)
        {
            PixelWidth = source.PixelWidth;
            PixelHeight = source.PixelHeight;
            _pixels = (int[])source._pixels.Clone();
        }

        public int[] Pixels { get { return _pixels; } }

        // Nothing draws, so there is nothing to redraw
        public void Invalidate()
        {
        }
    }
}

namespace System.Windows.Media.Animation
{
    public class TimelineCollection : Collection<Timeline>
    {
    }

    public class Timeline : DependencyObject
    {
        internal DependencyObject _target;
        internal string _targetName;
        internal PropertyPath _targetProperty;

        public TimeSpan? BeginTime { get; set; } = TimeSpan.Zero;
        public Duration Duration { get; set; }

        public event EventHandler Completed;

        internal void OnCompleted()
        {
            if (Completed != null) Completed(this, EventArgs.Empty);
        }

        // How long it runs after its begin time; an animation without a duration runs for a second
        internal virtual TimeSpan Length
        {
            get { return Duration.HasTimeSpan ? Duration.TimeSpan : TimeSpan.FromSeconds(1); }
        }
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }

    public class Storyboard : Timeline
    {
        // The element whose XAML holds this storyboard, where TargetName is looked up
        internal FrameworkElement _scope;

        public TimelineCollection Children { get; } = new TimelineCollection();

        internal override TimeSpan Length
        {
            get
            {
                if (Duration.HasTimeSpan) return Duration.TimeSpan;
                TimeSpan longest = TimeSpan.Zero;
                foreach (Timeline child in Children)
                {
                    TimeSpan end = (child.BeginTime ?? TimeSpan.Zero) + child.Length;
                    if (end > longest) longest = end;
                }
                return longest;
            }
        }

        public void Begin()
        {
            // Nothing moves until the whole length has passed; then Complete sets each target to
            // its To value at once, whereas Silverlight changes the property frame by frame.
            Plugin.Schedule(this, (BeginTime ?? TimeSpan.Zero) + Length);
        }

        // At its end each animation's target property takes its To value, then Completed is raised
        internal void Complete()
        {
            foreach (Timeline child in Children)
            {
                DoubleAnimation animation = child as DoubleAnimation;
                object target = child._target ?? (_scope != null && child._targetName != null ? _scope.FindName(child._targetName) : null);
                // A target that cannot be found is skipped, as is an animation without To;
                // Silverlight throws on Begin when TargetName cannot be resolved, and runs a
                // From-only animation towards the property's base value.
                if (animation == null || target == null || animation.To == null || child._targetProperty == null) continue;
                string property = child._targetProperty.Path.Trim('(', ')');
                property = property.Substring(property.LastIndexOf('.') + 1);
                target.GetType().GetProperty(property).SetValue(target, animation.To.Value);
            }
            OnCompleted();
        }

        public static void SetTarget(Timeline element, DependencyObject value)
        {
            element._target = value;
        }

        public static void SetTargetName(Timeline element, string name)
        {
            element._targetName = name;
        }

        public static void SetTargetProperty(Timeline element, PropertyPath path)
        {
            element._targetProperty = path;
        }
    }
}
