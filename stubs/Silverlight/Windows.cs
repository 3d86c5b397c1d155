// Stand-in for Silverlight's System.Windows runtime: it keeps state and raises events, but draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public enum TextAlignment
    {
        Center,
        Left
    }

    public enum GridUnitType
    {
        Auto,
        Pixel,
        Star
    }

    public struct Point
    {
        public Point(double x, double y)
            : this()
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
            : this()
        {
            // A negative width or height is taken as it is, giving Right left of Left or Bottom
            // above Top; Silverlight's Rect throws ArgumentException.
            Left = x;
            Top = y;
            Right = x + width;
            Bottom = y + height;
        }

        public double Left { get; private set; }
        public double Top { get; private set; }
        public double Right { get; private set; }
        public double Bottom { get; private set; }
    }

    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom)
            : this()
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; private set; }
        public double Top { get; private set; }
        public double Right { get; private set; }
        public double Bottom { get; private set; }
    }

    public struct GridLength
    {
        public static GridLength Auto { get { return new GridLength(1, GridUnitType.Auto); } }

        public GridLength(double pixels)
            : this(pixels, GridUnitType.Pixel)
        {
        }

        public GridLength(double value, GridUnitType type)
            : this()
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan)
            : this()
        {
            TimeSpan = timeSpan;
            HasTimeSpan = true;
        }

        public TimeSpan TimeSpan { get; private set; }
        public bool HasTimeSpan { get; private set; }

        public static implicit operator Duration(TimeSpan timeSpan)
        {
            return new Duration(timeSpan);
        }
    }

    public struct FontWeight
    {
        internal int _weight;
    }

    public static class FontWeights
    {
        public static FontWeight Normal { get { return new FontWeight { _weight = 400 }; } }
        public static FontWeight Bold { get { return new FontWeight { _weight = 700 }; } }
    }

    public class PropertyPath
    {
        public PropertyPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public Exception ErrorException { get; internal set; }
    }

    public class DependencyObject
    {
        // Attached property values, by "Owner.Property"
        internal Dictionary<string, object> _attached = new Dictionary<string, object>();

        internal T GetAttached<T>(string name)
        {
            object value;
            return _attached.TryGetValue(name, out value) ? (T)value : default(T);
        }
    }

    public class ResourceDictionary : DependencyObject
    {
        private Dictionary<object, object> _items = new Dictionary<object, object>();

        public object this[object key]
        {
            get
            {
                object value;
                return _items.TryGetValue(key, out value) ? value : null;
            }
        }

        public void Add(object key, object value)
        {
            _items.Add(key, value);
        }

        public bool Contains(object key)
        {
            return _items.ContainsKey(key);
        }
    }

    public class UIElement : DependencyObject
    {
        // The panel, border or content control that holds this element
        internal UIElement _parent;

        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public Transform RenderTransform { get; set; }
        public Point RenderTransformOrigin { get; set; }
        public CacheMode CacheMode { get; set; }
        public Geometry Clip { get; set; }
        public bool IsHitTestVisible { get; set; } = true;

        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseEventHandler MouseMove;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;

        internal void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (MouseLeftButtonDown != null) MouseLeftButtonDown(this, e);
        }

        internal void OnMouseEnter(MouseEventArgs e)
        {
            if (MouseEnter != null) MouseEnter(this, e);
        }

        internal void OnMouseLeave(MouseEventArgs e)
        {
            if (MouseLeave != null) MouseLeave(this, e);
        }

        // Sets the parent of a child that this element takes in
        internal static void Adopt(UIElement parent, object child)
        {
            UIElement element = child as UIElement;
            if (element != null) element._parent = parent;
        }
    }

    public class FrameworkElement : UIElement
    {
        // The name scope of the XAML this element was loaded from
        internal Dictionary<string, object> _names;

        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        // Nothing lays out, so there is no actual size
        public double ActualWidth { get { return 0; } }
        public double ActualHeight { get { return 0; } }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public Thickness Margin { get; set; }
        public object Tag { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public object FindName(string name)
        {
            for (UIElement element = this; element != null; element = element._parent)
            {
                FrameworkElement scope = element as FrameworkElement;
                if (scope != null && scope._names != null)
                {
                    object found;
                    return scope._names.TryGetValue(name, out found) ? found : null;
                }
            }
            return null;
        }
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; internal set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; internal set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        // The page's address of the plug-in that creates the application
        internal static Uri _source;

        public Application()
        {
            Current = this;
            Host = new SilverlightHost { Source = _source };
        }

        public static Application Current { get; private set; }
        public SilverlightHost Host { get; private set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public UIElement RootVisual { get; set; }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        // Resolves "Assembly;component/path" to that assembly's resource
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            Assembly assembly;
            Stream stream = OpenComponent(uriResource, out assembly);
            return stream == null ? null : new StreamResourceInfo { Stream = stream };
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Assembly assembly;
            using (Stream stream = OpenComponent(resourceLocator, out assembly))
            {
                XamlLoader.Load(component, stream, assembly);
            }
        }

        private static Stream OpenComponent(Uri uri, out Assembly assembly)
        {
            // Only the "Assembly;component/path" form is understood, and other addresses make
            // Substring throw; Silverlight's GetResourceStream also reads a plain relative path
            // from the XAP.
            string path = uri.OriginalString.TrimStart('/');
            int split = path.IndexOf(";component/");
            assembly = Assembly.Load(path.Substring(0, split));
            return assembly.GetManifestResourceStream(path.Substring(split + ";component/".Length));
        }

        internal void OnStartup(IDictionary<string, string> initParams)
        {
            if (Startup != null) Startup(this, new StartupEventArgs { InitParams = initParams });
        }

        internal void OnExit()
        {
            if (Exit != null) Exit(this, EventArgs.Empty);
        }

        internal bool OnUnhandledException(Exception exception)
        {
            ApplicationUnhandledExceptionEventArgs e = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = exception };
            if (UnhandledException != null) UnhandledException(this, e);
            return e.Handled;
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public Stream Stream { get; internal set; }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        // Run by the plug-in on the next frame
        internal List<Action> _queue = new List<Action>();

        /// <summary>
        /// No DispatcherOperation is returned as in Silverlight, and the action runs only when the
        /// plug-in's Wait lets a frame pass.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            _queue.Add(a);
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Uri Source { get; internal set; }
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        public int MaxFrameRate { get; set; } = 60;
    }
}

namespace System.Windows.Input
{
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class MouseEventArgs : RoutedEventArgs
    {
        // Where the mouse is, relative to the element it was delivered on
        internal UIElement _source;
        internal Point _position;

        public Point GetPosition(UIElement relativeTo)
        {
            // Only Canvas.Left and Canvas.Top count: RenderTransform, Margin and the layout of
            // grids and stack panels shift nothing, unlike Silverlight.
            Point from = Offset(_source);
            Point to = Offset(relativeTo);
            return new Point(_position.X + from.X - to.X, _position.Y + from.Y - to.Y);
        }

        // The sum of Canvas.Left/Top from the root to this element
        private static Point Offset(UIElement element)
        {
            double x = 0;
            double y = 0;
            for (; element != null; element = element._parent)
            {
                // Canvas.Left and Canvas.Top are added even on an element whose parent is not a
                // Canvas, whereas Silverlight ignores them there.
                x += System.Windows.Controls.Canvas.GetLeft(element);
                y += System.Windows.Controls.Canvas.GetTop(element);
            }
            return new Point(x, y);
        }
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    // The hosting page's window: the stand-in prints what the page would run or open
    public class HtmlWindow
    {
        public object Eval(string code)
        {
            Console.WriteLine("page eval: " + code);
            // Gives null whatever the script returns; Silverlight's Eval gives the script's
            // result.
            return null;
        }

        public void Navigate(Uri navigateToUri)
        {
            Console.WriteLine("page navigate: " + navigateToUri);
        }
    }
}

// Namespaces that the game only names in using lines
namespace System.Windows.Ink
{
    public class Stroke
    {
    }
}

namespace System.Windows.Documents
{
    public class Run
    {
    }
}

namespace System.Windows.Media.Effects
{
    public class Effect
    {
    }
}
