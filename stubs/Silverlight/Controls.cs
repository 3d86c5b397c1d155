// Stand-in for Silverlight's System.Windows.Controls: the elements keep their state and their children; nothing lays out or draws.
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace System.Windows.Controls
{
    public enum Orientation
    {
        Vertical,
        Horizontal
    }

    public class UIElementCollection : Collection<UIElement>
    {
        private UIElement _owner;

        internal UIElementCollection(UIElement owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            // An element that already has a parent is simply moved under this owner while its old
            // parent still lists it; Silverlight throws InvalidOperationException when a child of
            // another element is added.
            base.InsertItem(index, item);
            item._parent = _owner;
        }

        protected override void SetItem(int index, UIElement item)
        {
            this[index]._parent = null;
            base.SetItem(index, item);
            item._parent = _owner;
        }

        protected override void RemoveItem(int index)
        {
            this[index]._parent = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (UIElement item in this) item._parent = null;
            base.ClearItems();
        }
    }

    public class RowDefinitionCollection : Collection<RowDefinition>
    {
    }

    public class ColumnDefinitionCollection : Collection<ColumnDefinition>
    {
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }
        public Brush Background { get; set; }
    }

    public class Canvas : Panel
    {
        public static double GetLeft(UIElement element)
        {
            return element.GetAttached<double>("Canvas.Left");
        }

        public static void SetLeft(UIElement element, double length)
        {
            element._attached["Canvas.Left"] = length;
        }

        public static double GetTop(UIElement element)
        {
            return element.GetAttached<double>("Canvas.Top");
        }

        public static void SetTop(UIElement element, double length)
        {
            element._attached["Canvas.Top"] = length;
        }

        public static void SetZIndex(UIElement element, int value)
        {
            element._attached["Canvas.ZIndex"] = value;
        }
    }

    public class Grid : Panel
    {
        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();

        public static void SetRow(FrameworkElement element, int value)
        {
            element._attached["Grid.Row"] = value;
        }

        public static void SetColumn(FrameworkElement element, int value)
        {
            element._attached["Grid.Column"] = value;
        }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Border : FrameworkElement
    {
        private UIElement _child;

        public UIElement Child
        {
            get { return _child; }
            set
            {
                // The child this replaces keeps the border as its parent here; Silverlight
                // detaches the old child.
                _child = value;
                Adopt(this, value);
            }
        }

        public Thickness BorderThickness { get; set; }
        public Brush BorderBrush { get; set; }
        public Brush Background { get; set; }
    }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
    }

    public class ContentControl : Control
    {
        private object _content;

        public object Content
        {
            get { return _content; }
            set
            {
                _content = value;
                Adopt(this, value);
            }
        }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void OnClick()
        {
            if (Click != null) Click(this, new RoutedEventArgs());
        }
    }

    public class UserControl : Control
    {
        private UIElement _content;

        public UIElement Content
        {
            get { return _content; }
            set
            {
                _content = value;
                Adopt(this, value);
            }
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// Defaults to Center, the enum's first member; Silverlight's TextBlock defaults to Left.
        /// </summary>
        public TextAlignment TextAlignment { get; set; }
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; } = 11;
        public FontWeight FontWeight { get; set; }
        public Brush Foreground { get; set; }
    }

    public class Image : FrameworkElement
    {
        private ImageSource _source;

        public ImageSource Source
        {
            get { return _source; }
            set
            {
                _source = value;
                BitmapImage bitmap = value as BitmapImage;
                if (bitmap != null && bitmap.UriSource != null)
                {
                    // Raised once the file has loaded, on the next frame
                    Deployment.Current.Dispatcher.BeginInvoke(delegate
                    {
                        if (bitmap._error == null)
                        {
                            if (ImageOpened != null) ImageOpened(this, new RoutedEventArgs());
                        }
                        else if (ImageFailed != null)
                        {
                            ImageFailed(this, new ExceptionRoutedEventArgs { ErrorException = bitmap._error });
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Defaults to None, the only member here; Silverlight's Image defaults to Uniform.
        /// </summary>
        public Stretch Stretch { get; set; }

        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
    }

    // Plays nothing: it keeps its source, volume, position and whether it plays. Each medium is taken to be
    // silent and of no length, so a play ends on the next frame
    public class MediaElement : FrameworkElement
    {
        private Uri _source;
        private double _volume = 0.5;
        private int _plays;

        public bool AutoPlay { get; set; } = true;
        public TimeSpan Position { get; set; }
        internal bool _playing;

        public double Volume
        {
            get { return _volume; }
            set { _volume = Math.Max(0, Math.Min(1, value)); }
        }

        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                _playing = false;
                // MediaOpened follows on the next frame for any address, even one that names no
                // file; Silverlight raises MediaFailed for media it cannot open.
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    if (AutoPlay) Play();
                    if (MediaOpened != null) MediaOpened(this, new RoutedEventArgs());
                });
            }
        }

        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;

        public void Play()
        {
            _playing = true;
            int play = ++_plays;
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                // Not when Stop() or a later play came first
                if (!_playing || play != _plays) return;
                _playing = false;
                if (MediaEnded != null) MediaEnded(this, new RoutedEventArgs());
            });
        }

        public void Stop()
        {
            _playing = false;
            Position = TimeSpan.Zero;
        }
    }

    public static class ToolTipService
    {
        public static void SetToolTip(DependencyObject element, object value)
        {
            element._attached["ToolTipService.ToolTip"] = value;
        }
    }
}
