/*
 * Shows the stop-by-stop timetable of one train, identified by the trid query parameter.
 * OnNavigatedTo stores trid before Loaded fires. The Loaded handler then takes the station names
 * from App.queryParameters and the stop rows from App.oneTrainDict, which must already contain
 * that trid or the indexer throws. It also hides the loading indicator. Tapping a station header
 * opens MapPage for that station.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Device.Location;
using Microsoft.Phone.Controls.Maps;
using System.Windows.Input;
using System.Windows.Navigation;


namespace TRA
{
    public partial class oneTrainDetailPage : PhoneApplicationPage
    {
        bool pageInited = false;
        String trid = "";//for Tap Detail button
        // 建構函式
        public oneTrainDetailPage()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(oneTrainDetailPage_Loaded);
        }

        void oneTrainDetailPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Nothing is filled in when the page is opened without a trid.
            if (!pageInited && trid != "")
            {

                tableTH1From.Text = App.queryParameters["from"].Value;
                tableTH1To.Text = App.queryParameters["to"].Value;
                tableTH2.Text = "車次" + trid + " 時刻表詳細";

                // The cached stop list is placed into the list box unchanged.
                timeTableListBox.ItemsSource = App.oneTrainDict[trid].timetables;

                App.showLoading(false);
                ContentPanel.Visibility = System.Windows.Visibility.Visible;
            }
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            IDictionary<String, String> parameters = this.NavigationContext.QueryString;
            if (parameters.ContainsKey("trid"))
            {
                trid = parameters["trid"];
            }
            base.OnNavigatedTo(e);
        }

        private void tableTH1_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // This relies on the tapped StackPanel's first child being the TextBlock that holds
            // the station name.
            string station = ((sender as StackPanel)
                .Children[0] as TextBlock).Text;
            // MapPage reads this value as its "station" parameter.
            this.NavigationService.Navigate(new Uri("/MapPage.xaml?station=" + station, UriKind.Relative));

        }


    }
}
