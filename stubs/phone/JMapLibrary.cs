// Stand-in for the maker's unpublished JMapLibrary: the store licence, the ad banner and the
// toast control. No ad service and no store: the licence answers trial.
using System.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace JMapLibrary.cc.jmap.utils
{
    public class License
    {
        /// <summary>
        /// Only a test's own call sets this; no host argument, variable or file does.
        /// </summary>
        internal static bool full;

        public bool IsTrial()
        {
            return !full;
        }
    }

    /// <summary>
    /// A blank placeholder where the ad would show.
    /// </summary>
    public class ADRotator : UserControl { }
}

namespace cc.jmap.util
{
    public class toast : UserControl
    {
        Popup popup = new Popup();
        Timer timer;

        /// <summary>
        /// Shows the text in a popup for three seconds.
        /// </summary>
        public void showPopUp(string text)
        {
            popup.Child = new TextBlock { Text = text };
            popup.IsOpen = true;
            timer = new Timer(_ => Dispatcher.BeginInvoke(() => popup.IsOpen = false), null, 3000, Timeout.Infinite);
        }
    }
}
