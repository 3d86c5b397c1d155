// Stand-in for the Silverlight browser plug-in: it creates the application, runs the frame clock and the dispatcher,
// and delivers clicks and hovers; Show prints what the screen would show. The host program and the tests drive it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Silverlight
{
    public class Plugin
    {
        // The frame clock, in milliseconds, and the storyboards running on it with their end times
        private static double _now;
        private static Dictionary<Storyboard, double> _running = new Dictionary<Storyboard, double>();
        private UIElement _hovered;

        public Plugin(Uri source, string storageFolder)
        {
            Application._source = source;
            IsolatedStorageSettings.Folder = storageFolder;
            _now = 0;
            _running.Clear();
            Deployment.Current.Dispatcher._queue.Clear();
        }

        public Application Application { get; private set; }

        internal static void Schedule(Storyboard storyboard, TimeSpan length)
        {
            _running[storyboard] = _now + length.TotalMilliseconds;
        }

        public void Start(Func<Application> create, IDictionary<string, string> initParams)
        {
            Application = create();
            Invoke(delegate { Application.OnStartup(initParams); });
        }

        public void Exit()
        {
            Invoke(Application.OnExit);
        }

        // Lets frames pass: the dispatcher's work, then the storyboards that end
        public void Wait(double milliseconds)
        {
            double frame = 1000.0 / Application.Host.Settings.MaxFrameRate;
            for (double passed = 0; passed < milliseconds; passed += frame)
            {
                _now += frame;
                // Actions queued while these run wait for the next frame; Silverlight's dispatcher
                // runs queued work as soon as the UI thread is free, not once a frame.
                List<Action> queued = Deployment.Current.Dispatcher._queue.ToList();
                Deployment.Current.Dispatcher._queue.Clear();
                foreach (Action action in queued) Invoke(action);

                foreach (Storyboard storyboard in _running.Where(r => r.Value <= _now).OrderBy(r => r.Value).Select(r => r.Key).ToList())
                {
                    double end;
                    if (_running.TryGetValue(storyboard, out end) && end <= _now)
                    {
                        _running.Remove(storyboard);
                        Invoke(storyboard.Complete);
                    }
                }
            }
        }

        // A button raises Click when enabled; anything else gets MouseLeftButtonDown at x, y, bubbling to its parents
        public bool Click(string name, double x = 0, double y = 0)
        {
            // IsHitTestVisible is not checked, so an element that Silverlight would not hit can
            // still be clicked or hovered here.
            UIElement target = Find(name);
            Button button = target as Button;
            if (button != null)
            {
                // Click is raised directly, without the mouse press and release from which
                // Silverlight's button raises it.
                if (button.IsEnabled) Invoke(button.OnClick);
            }
            else if (target != null)
            {
                MouseButtonEventArgs e = new MouseButtonEventArgs { _source = target, _position = new Point(x, y) };
                // Every element up to the root gets the event, since there is no Handled flag; in
                // Silverlight a handler that sets Handled stops the bubbling.
                for (UIElement element = target; element != null; element = element._parent)
                {
                    UIElement current = element;
                    Invoke(delegate { current.OnMouseLeftButtonDown(e); });
                }
            }
            return target != null;
        }

        public bool Hover(string name)
        {
            UIElement target = Find(name);
            if (_hovered != null && _hovered != target)
            {
                UIElement left = _hovered;
                Invoke(delegate { left.OnMouseLeave(new MouseEventArgs { _source = left }); });
            }
            _hovered = target;
            if (target != null) Invoke(delegate { target.OnMouseEnter(new MouseEventArgs { _source = target }); });
            return target != null;
        }

        // The visible tree from the root visual, or from the element of that name, shown even when it is hidden
        public string Show(string name = null)
        {
            StringBuilder text = new StringBuilder();
            UIElement element = name == null ? Application.RootVisual : Find(name) ?? Find(Application.RootVisual, e => ((FrameworkElement)e).Name == name, true);
            Print(text, element, 0);
            return text.ToString();
        }

        // The first visible element of that x:Name, else the first visible one of that type name
        public UIElement Find(string name)
        {
            return Find(Application.RootVisual, e => e is FrameworkElement && ((FrameworkElement)e).Name == name)
                ?? Find(Application.RootVisual, e => e.GetType().Name == name);
        }

        private static UIElement Find(UIElement element, Func<UIElement, bool> match, bool hidden = false)
        {
            if (element == null || (element.Visibility != Visibility.Visible && !hidden)) return null;
            if (match(element)) return element;
            return Children(element).Select(c => Find(c, match, hidden)).FirstOrDefault(f => f != null);
        }

        private static IEnumerable<UIElement> Children(UIElement element)
        {
            if (element is Panel) return ((Panel)element).Children;
            UIElement child = element is Border ? ((Border)element).Child
                : element is ContentControl ? ((ContentControl)element).Content as UIElement
                : element is UserControl ? ((UserControl)element).Content : null;
            return child == null ? new UIElement[0] : new[] { child };
        }

        private static void Print(StringBuilder text, UIElement element, int depth)
        {
            if (element == null || (element.Visibility != Visibility.Visible && depth > 0)) return;
            CultureInfo c = CultureInfo.InvariantCulture;
            text.Append(' ', depth * 2).Append(element.GetType().Name);
            string name = ((FrameworkElement)element).Name;
            if (!string.IsNullOrEmpty(name)) text.Append(" #").Append(name);
            if (element._parent is Canvas)
            {
                text.AppendFormat(c, " @{0:0.##},{1:0.##}", Canvas.GetLeft(element), Canvas.GetTop(element));
            }
            if (element.Visibility != Visibility.Visible) text.Append(" hidden");
            if (element.Opacity < 1) text.AppendFormat(c, " opacity={0:0.##}", element.Opacity);
            if (element is Control && !((Control)element).IsEnabled) text.Append(" disabled");

            TextBlock textBlock = element as TextBlock;
            if (textBlock != null)
            {
                text.Append(" \"").Append(textBlock.Text).Append('"');
                if (textBlock.Foreground is SolidColorBrush) text.Append(' ').Append(((SolidColorBrush)textBlock.Foreground).Color);
            }
            if (element is ContentControl && ((ContentControl)element).Content is string) text.Append(" \"").Append(((ContentControl)element).Content).Append('"');
            Image image = element as Image;
            if (image != null && image.Source is BitmapImage) text.Append(' ').Append(Path.GetFileName(((BitmapImage)image.Source).UriSource.OriginalString));
            if (image != null && image.Source is WriteableBitmap) text.AppendFormat(" bitmap {0}x{1}", ((WriteableBitmap)image.Source).PixelWidth, ((WriteableBitmap)image.Source).PixelHeight);
            MediaElement media = element as MediaElement;
            if (media != null && media.Source != null)
            {
                text.Append(' ').Append(Path.GetFileName(media.Source.OriginalString)).Append(media._playing ? " playing" : " stopped");
                text.AppendFormat(c, " volume={0:0.##}", media.Volume);
            }
            object tip;
            if (element._attached.TryGetValue("ToolTipService.ToolTip", out tip)) text.Append(" tip=").Append(tip);
            text.AppendLine();

            foreach (UIElement child in Children(element)) Print(text, child, depth + 1);
        }

        // An exception that escapes a handler goes to Application.UnhandledException, as in Silverlight
        private void Invoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // An exception not marked Handled is only printed and the plug-in goes on;
                // Silverlight reports it to the host page's error handler.
                if (!Application.OnUnhandledException(ex)) Console.Error.WriteLine("unhandled: " + ex);
            }
        }
    }
}
