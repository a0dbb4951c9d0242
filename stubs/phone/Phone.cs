// Stand-in for the Windows Phone 7 SDK (Microsoft.Phone: pages, the navigation frame, Pivot,
// lifetime events, launchers; the toolkit's ListPicker and TransitionFrame; the Bing Maps control)
// and for Microsoft.Devices, XNA's Game and System.Device.Location. Only what src/ and its views use.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using System.Xml.Linq;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : UserControl
    {
        internal Uri source;
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected internal virtual void OnBackKeyPress(CancelEventArgs e) { }
    }

    /// <summary>
    /// Shows one page at a time and keeps the pages before it on a back stack.
    /// </summary>
    public class PhoneApplicationFrame : ContentControl
    {
        Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();
        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        /// <summary>
        /// Creates the page that the view's x:Class names, with the query string of the URI.
        /// </summary>
        public bool Navigate(Uri source)
        {
            string[] parts = source.OriginalString.Split('?');
            string pageClass = (string)XElement.Load(Application.resource(parts[0])).Attribute(XName.Get("Class", Xaml.x));
            PhoneApplicationPage page = (PhoneApplicationPage)Activator.CreateInstance(Application.Current.GetType().Assembly.GetType(pageClass));
            page.source = source;
            page.NavigationService = new NavigationService(this);
            page.NavigationContext = new NavigationContext
            {
                QueryString = parts.Skip(1).SelectMany(q => q.Split('&')).Select(p => p.Split('='))
                    .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]))
            };
            if (Content != null)
            {
                backStack.Push((PhoneApplicationPage)Content);
            }
            show(page);
            return true;
        }

        void show(PhoneApplicationPage page)
        {
            Content = page;
            NavigationEventArgs e = new NavigationEventArgs();
            Navigated?.Invoke(this, e);
            page.OnNavigatedTo(e);
            Dispatcher.BeginInvoke(page.raiseLoaded);
        }

        /// <summary>
        /// The back key: the page may cancel it; otherwise the page before comes back, and with none
        /// the app closes and this returns false.
        /// </summary>
        internal bool back()
        {
            CancelEventArgs e = new CancelEventArgs();
            ((PhoneApplicationPage)Content).OnBackKeyPress(e);
            if (e.Cancel)
            {
                return true;
            }
            if (backStack.Count == 0)
            {
                Shell.PhoneApplicationService.Current.close();
                return false;
            }
            show(backStack.Pop());
            return true;
        }
    }

    public class TransitionFrame : PhoneApplicationFrame { }

    public class Pivot : ItemsControl
    {
        public int SelectedIndex { get; set; }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    /// <summary>
    /// Always holds a selection while it has items: new items select the first.
    /// </summary>
    public class ListPicker : Selector
    {
        public object FullModeHeader { get; set; }

        /// <summary>
        /// Opens the full-mode list; the host's select command picks from it.
        /// </summary>
        public void Open() { }

        internal override void itemsChanged()
        {
            base.itemsChanged();
            SelectedIndex = Items.Count > 0 ? 0 : -1;
        }
    }
}

namespace Microsoft.Phone.Controls.Maps
{
    public class Map : Panel
    {
        public System.Device.Location.GeoCoordinate Center { get; set; }
    }

    public class MapLayer : Panel
    {
        public static DependencyProperty PositionProperty = new DependencyProperty();
    }

    public class Pushpin : ContentControl { }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }

    public class LaunchingEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; private set; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public PhoneApplicationService()
        {
            Current = this;
        }

        internal void launch()
        {
            Launching?.Invoke(this, new LaunchingEventArgs());
        }

        internal void close()
        {
            Closing?.Invoke(this, new ClosingEventArgs());
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    /// <summary>
    /// Launchers hand their request to the host, which shows the last one.
    /// </summary>
    internal static class Launcher
    {
        internal static string request;
    }

    public class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            Launcher.request = "WebBrowserTask " + Uri;
        }
    }

    public class PhoneCallTask
    {
        public string DisplayName { get; set; }
        public string PhoneNumber { get; set; }

        public void Show()
        {
            Launcher.request = "PhoneCallTask " + PhoneNumber + " " + DisplayName;
        }
    }

    public class MarketplaceDetailTask
    {
        /// <summary>
        /// With no ContentIdentifier the store shows the running app's page; it never sells here.
        /// </summary>
        public void Show()
        {
            Launcher.request = "MarketplaceDetailTask this app";
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public static class DeviceNetworkInformation { }
}

namespace Microsoft.Devices
{
    public enum DeviceType { Emulator, Device }

    public static class Environment
    {
        public static DeviceType DeviceType { get { return DeviceType.Device; } }
    }
}

namespace Microsoft.Xna.Framework
{
    public class Game
    {
        /// <summary>
        /// Ends the app.
        /// </summary>
        public void Exit()
        {
            System.Environment.Exit(0);
        }
    }
}

namespace System.Device.Location
{
    public class GeoCoordinate
    {
        double latitude;
        double longitude;

        public GeoCoordinate(double latitude, double longitude)
        {
            this.latitude = latitude;
            this.longitude = longitude;
        }

        public override string ToString()
        {
            return FormattableString.Invariant($"{latitude}, {longitude}");
        }
    }
}

namespace System.Windows.Ink
{
    public class Stroke { }
}

namespace System.Windows.Media.Animation
{
    public class Storyboard { }
}

namespace System.Windows.Documents
{
    public class Run { }
}
