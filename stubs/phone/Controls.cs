// Stand-in for Silverlight's controls, popups, gestures, the UI dispatcher and navigation types on
// the phone. Only the members that src/ and its views use.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    public class UIElementCollection : Collection<UIElement>
    {
        UIElement owner;

        internal UIElementCollection(UIElement owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Adding an element that already has a parent just moves its parent link here, unlike
        /// Silverlight, which throws InvalidOperationException for an element that is already a
        /// child.
        /// </summary>
        protected override void InsertItem(int index, UIElement item)
        {
            item.parent = owner;
            base.InsertItem(index, item);
        }
    }

    public class Panel : FrameworkElement
    {
        public UIElementCollection Children { get; }

        public Panel()
        {
            Children = new UIElementCollection(this);
        }
    }

    public class Grid : Panel { }
    public class StackPanel : Panel { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class ContentControl : FrameworkElement
    {
        object content;

        public object Content
        {
            get { return content; }
            set
            {
                content = value;
                if (value is UIElement e)
                {
                    e.parent = this;
                }
            }
        }
    }

    public class Button : ContentControl { }
    public class UserControl : ContentControl { }

    public class ItemsControl : FrameworkElement
    {
        IEnumerable itemsSource;
        public List<object> Items { get; private set; } = new List<object>();
        public string DisplayMemberPath { get; set; }
        public DataTemplate ItemTemplate { get; set; }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                itemsSource = value;
                // Items is a copy taken when ItemsSource is set, so later changes to an
                // ObservableCollection source are not seen, unlike Silverlight, which follows
                // INotifyCollectionChanged.
                Items = value == null ? new List<object>() : value.Cast<object>().ToList();
                itemsChanged();
            }
        }

        internal virtual void itemsChanged() { }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs { }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class ListBox : Selector { }
}

namespace System.Windows.Controls.Primitives
{
    public class Selector : ItemsControl
    {
        int selectedIndex = -1;
        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value == selectedIndex)
                {
                    return;
                }
                selectedIndex = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            }
        }

        public object SelectedItem
        {
            get { return selectedIndex >= 0 && selectedIndex < Items.Count ? Items[selectedIndex] : null; }
        }

        /// <summary>
        /// New items clear the selection.
        /// </summary>
        internal override void itemsChanged()
        {
            selectedIndex = -1;
        }
    }

    public class Popup : FrameworkElement
    {
        /// <summary>
        /// The open popups, in the order they opened.
        /// </summary>
        internal static List<Popup> open = new List<Popup>();
        public UIElement Child { get; set; }

        public bool IsOpen
        {
            get { return open.Contains(this); }
            set
            {
                open.Remove(this);
                if (value)
                {
                    open.Add(this);
                }
            }
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// The one UI dispatcher: work queued from any thread runs in order on the host's thread.
    /// </summary>
    public class Dispatcher
    {
        internal static Dispatcher ui = new Dispatcher();
        BlockingCollection<Action> queue = new BlockingCollection<Action>();

        /// <summary>
        /// Work runs only when the host calls runOne, and nothing else drains the queue, unlike the
        /// phone, whose UI thread runs queued work on its own.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        /// <summary>
        /// Runs the next queued work, waiting up to the timeout for some; false when none came.
        /// </summary>
        internal bool runOne(int millisecondsTimeout)
        {
            if (!queue.TryTake(out Action a, millisecondsTimeout))
            {
                return false;
            }
            a();
            return true;
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationService
    {
        Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }
    }

    public class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; internal set; }
    }

    public class NavigationEventArgs : EventArgs { }

    public class NavigationFailedEventArgs : EventArgs { }
}
