// Stand-in for the phone itself: creates App, raises Launching, navigates the root frame to
// /MainPage.xaml, runs the UI dispatcher, prints the screen and takes typed input.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using TRA;

namespace Host
{
    public static class Phone
    {
        public static App app;

        /// <summary>
        /// Arguments: the timetable service's base url, and the folder of the app's isolated storage.
        /// </summary>
        public static void Main(string[] args)
        {
            start(args.Length > 0 ? args[0] : "http://127.0.0.1:8080/tra/", args.Length > 1 ? args[1] : "isostore");
            run(Console.In, Console.Out);
        }

        public static void start(string baseurl, string storage)
        {
            IsolatedStorageSettings.folder = storage;
            App.baseurl = baseurl;
            app = new App();
            PhoneApplicationService.Current.launch();
            app.RootFrame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Shows the screen after each input until the input ends, quit, or the app is left.
        /// </summary>
        public static void run(TextReader input, TextWriter output)
        {
            // The host answers every message box by reading one line: only "ok" gives OK, and
            // anything else, including the end of input, gives Cancel.
            MessageBox.answer = (text, caption, button) =>
            {
                output.WriteLine("message: " + caption + " " + text + " [ok/cancel]");
                return input.ReadLine() == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
            };
            // The loop starts from an empty line, so the start page settles and prints before any
            // input is read. Queued dispatcher work runs only inside settle, never while the host
            // waits for input.
            for (string line = ""; line != null && act(line, output); line = input.ReadLine())
            {
                settle();
                output.WriteLine(screen());
            }
        }

        static bool act(string line, TextWriter output)
        {
            string[] words = line.Split(' ');
            PhoneApplicationPage page = (PhoneApplicationPage)app.RootFrame.Content;
            UIElement e = words.Length > 1 ? page.FindName(words[1]) as UIElement : null;
            switch (words[0])
            {
                case "":
                    return true;
                case "quit":
                    return false;
                case "back":
                    if (app.RootFrame.back())
                    {
                        return true;
                    }
                    output.WriteLine("app closed");
                    return false;
                case "tap" when e != null:
                    e.raiseTap();
                    return true;
                case "select" when e != null && words.Length > 2:
                    // Sets SelectedIndex by reflection, so this serves both Pivot and Selector. In
                    // this stub only a Selector raises SelectionChanged, and only when the index
                    // differs; the phone's Pivot raises its own SelectionChanged.
                    e.GetType().GetProperty("SelectedIndex").SetValue(e, int.Parse(words[2]));
                    return true;
            }
            output.WriteLine("input: tap NAME | select NAME INDEX | back | quit");
            return true;
        }

        /// <summary>
        /// Runs the dispatcher until nothing is queued and the app is not loading.
        /// </summary>
        static void settle()
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            // Keeps running while work arrives within 50 ms or the loading popup is open, but
            // stops after ten seconds in all, so a load that never ends still returns to the
            // input.
            while (DateTime.Now < end && (Dispatcher.ui.runOne(50) || App.loadingPopup.IsOpen))
            {
            }
        }

        /// <summary>
        /// The current page's named elements, the open popups and the last launcher request.
        /// </summary>
        static string screen()
        {
            PhoneApplicationPage page = (PhoneApplicationPage)app.RootFrame.Content;
            StringBuilder s = new StringBuilder("== " + page.source + "\n");
            foreach (KeyValuePair<string, FrameworkElement> n in page.names)
            {
                s.Append(n.Key + ": " + (visible(n.Value) ? show(n.Value) : "(collapsed)") + "\n");
            }
            foreach (Popup p in Popup.open)
            {
                s.Append("popup: " + text(p.Child) + "\n");
            }
            if (Launcher.request != null)
            {
                s.Append("launcher: " + Launcher.request + "\n");
            }
            return s.ToString();
        }

        static string show(FrameworkElement e)
        {
            switch (e)
            {
                case Pivot p:
                    return "item " + p.SelectedIndex;
                case ListPicker l:
                    return "[" + l.SelectedIndex + "] " + row(l, l.SelectedItem) + " of " + string.Join(", ", l.Items.Select(i => row(l, i)))
                        + (l.FullModeHeader != null ? "; header " + l.FullModeHeader : "");
                case ListBox b:
                    return string.Concat(b.Items.Select(i => "\n  " + row(b, i)));
                case Map m:
                    return "centre " + m.Center;
                case Pushpin p:
                    return "at " + p.GetValue(MapLayer.PositionProperty);
            }
            return text(e);
        }

        /// <summary>
        /// An item through the item template's bindings, or else its DisplayMemberPath.
        /// </summary>
        static string row(ItemsControl c, object item)
        {
            if (c.ItemTemplate == null)
            {
                return item?.GetType().GetProperty(c.DisplayMemberPath).GetValue(item) + "";
            }
            return string.Join(" ", c.ItemTemplate.markup.DescendantsAndSelf().SelectMany(x => x.Attributes())
                .Where(a => a.Value.StartsWith("{Binding")).Select(a => new Binding(a.Value).value(item)));
        }

        /// <summary>
        /// The visible text under an element; a panel with none names its children's types.
        /// </summary>
        static string text(UIElement e)
        {
            if (visibility(e) != Visibility.Visible)
            {
                return "";
            }
            switch (e)
            {
                case TextBlock t:
                    return (t.bindings.TryGetValue("Text", out Binding b) ? b.value(context(t)) : t.Text) + "";
                case ContentControl c:
                    return c.Content is UIElement u ? text(u) : c.Content + "";
                case Panel p:
                    string s = string.Join(" ", p.Children.Select(text).Where(x => x != ""));
                    return s != "" ? s : string.Join(" ", p.Children.Select(x => x.GetType().Name));
            }
            return e.GetType().Name;
        }

        static Visibility visibility(UIElement e)
        {
            return e is FrameworkElement f && f.bindings.TryGetValue("Visibility", out Binding b) ? (Visibility)b.value(context(f)) : e.Visibility;
        }

        static bool visible(UIElement e)
        {
            return e == null || visibility(e) == Visibility.Visible && visible(e.parent);
        }

        static object context(UIElement e)
        {
            return e == null ? null : (e as FrameworkElement)?.DataContext ?? context(e.parent);
        }
    }
}
