// Stand-in for Silverlight's System.Windows core on the phone: the application, the element tree,
// message boxes and resources. Only the members that src/ and its views use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; private set; }

        public Application()
        {
            Current = this;
        }

        public UIElement RootVisual { get; set; }
        public Dictionary<object, object> Resources { get; } = new Dictionary<object, object>();
        public List<object> ApplicationLifetimeObjects { get; } = new List<object>();
        public Interop.SilverlightHost Host { get; } = new Interop.SilverlightHost();
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            return new StreamResourceInfo { Stream = resource(uriResource.OriginalString) };
        }

        /// <summary>
        /// Builds the element tree of a view's XAML into its component, as the phone does at run time.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Xaml.load(component, XElement.Load(resource(resourceLocator.OriginalString)));
        }

        /// <summary>
        /// "/Assembly;component/name" or, in the application's own assembly, "/name".
        /// </summary>
        internal static Stream resource(string uri)
        {
            Match m = Regex.Match(uri.Split('?')[0], "^/(?:([^;]+);component/)?(.+)$");
            Assembly assembly = m.Groups[1].Success ? Assembly.Load(m.Groups[1].Value) : Current.GetType().Assembly;
            return assembly.GetManifestResourceStream(m.Groups[2].Value);
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs { }

    public class Deployment
    {
        public static Deployment Current { get; private set; } = new Deployment();
        public Dispatcher Dispatcher { get { return Dispatcher.ui; } }
    }

    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None, OK, Cancel }

    public static class MessageBox
    {
        /// <summary>
        /// Set by the host: shows the box and blocks until the user answers.
        /// </summary>
        internal static Func<string, string, MessageBoxButton, MessageBoxResult> answer;

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            // Blocks on the host's answer delegate, and with none set this throws
            // NullReferenceException.
            return answer(messageBoxText, caption, button);
        }
    }

    public enum Visibility { Visible, Collapsed }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class DependencyProperty { }

    public class DependencyObject
    {
        Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        public Dispatcher Dispatcher { get { return Dispatcher.ui; } }

        public void SetValue(DependencyProperty dp, object value)
        {
            values[dp] = value;
        }

        public object GetValue(DependencyProperty dp)
        {
            // An unset property gives null, unlike Silverlight, which gives the property's default
            // value.
            return values.TryGetValue(dp, out object value) ? value : null;
        }
    }

    public class UIElement : DependencyObject
    {
        internal UIElement parent;
        public Visibility Visibility { get; set; }
        public event EventHandler<Input.GestureEventArgs> Tap;

        /// <summary>
        /// A tap bubbles from the element to its parents; sender is the element whose handler runs.
        /// </summary>
        internal void raiseTap()
        {
            // Each level gets new args and bubbling cannot be stopped, unlike Silverlight, where
            // setting Handled on the shared GestureEventArgs stops it.
            for (UIElement e = this; e != null; e = e.parent)
            {
                e.Tap?.Invoke(e, new Input.GestureEventArgs());
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        /// <summary>
        /// x:Name of the elements of a view, in document order, kept on its root.
        /// </summary>
        internal Dictionary<string, FrameworkElement> names = new Dictionary<string, FrameworkElement>();
        /// <summary>
        /// {Binding} attributes, kept for display.
        /// </summary>
        internal Dictionary<string, Data.Binding> bindings = new Dictionary<string, Data.Binding>();
        public object DataContext { get; set; }
        public event RoutedEventHandler Loaded;

        public object FindName(string name)
        {
            // Looks only in this element's own table, which Xaml fills only for the loaded
            // component, so on an inner element this gives null. Silverlight instead searches the
            // namescope the element belongs to.
            return names.TryGetValue(name, out FrameworkElement e) ? e : null;
        }

        internal void raiseLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class DataTemplate
    {
        internal XElement markup;
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public Stream Stream { get; set; }
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
    }

    /// <summary>
    /// "{Binding path}" or "{Binding path, Converter={StaticResource key}}".
    /// </summary>
    public class Binding
    {
        string path;
        string converter;

        internal Binding(string markup)
        {
            Match m = Regex.Match(markup, @"^\{Binding\s*(\w*)(?:.*StaticResource\s+(\w+))?");
            path = m.Groups[1].Value;
            converter = m.Groups[2].Success ? m.Groups[2].Value : null;
        }

        internal object value(object source)
        {
            object v = path == "" ? source : source?.GetType().GetProperty(path)?.GetValue(source);
            if (converter != null)
            {
                // Calls the converter with typeof(object) and a null parameter, unlike
                // Silverlight, which passes the target property's type and the binding's
                // ConverterParameter.
                v = ((IValueConverter)Application.Current.Resources[converter]).Convert(v, typeof(object), null, System.Globalization.CultureInfo.CurrentCulture);
            }
            return v;
        }
    }
}
