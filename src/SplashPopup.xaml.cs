/*
 * A user control whose constructor only builds the visual tree declared in its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace TRA
{
    public partial class SplashPopup : UserControl
    {
        public SplashPopup()
        {
            InitializeComponent();
        }
    }
}
