/*
 * Runs the app's main query page: area, station, date and hour pickers feed a train timetable
 * request, and the XML reply fills a shared train dictionary that a list on the second pivot item
 * shows. Picker lists, the last query and its results are held in static App members, so they can
 * be saved after each reply and put back into the pickers when settings are loaded on a later
 * start. A search only runs once the first Loaded pass has finished. The download completes on a
 * callback off the UI thread and hands its results back through the Dispatcher. Other handlers
 * open booking, map, single-train and marketplace views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Xml.Linq;
using cc.jmap.util;
using System.IO.IsolatedStorage;
using System.Device.Location;
using System.Xml.XPath;
using System.Windows.Navigation;
using System.ComponentModel;
using System.Windows.Threading;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Net.NetworkInformation;


namespace TRA
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Set once the first Loaded pass has bound and restored the pickers; until then searching
        /// and train selection are ignored, and later Loaded events skip the setup so they don't
        /// reset the user's choices.
        /// </summary>
        private bool pageInited = false;
        /// <summary>
        /// Static, so every MainPage instance shares it: once one instance adds the ad banner,
        /// later instances in the same process skip it.
        /// </summary>
        private static bool adBannerAdded;

        // Constructor
        public MainPage()
        {
            // The splash is shown before the visual tree is built and hidden at the end of every
            // MainPage_Loaded run.
            App.showSplash(true);
            InitializeComponent();
            Loaded += new RoutedEventHandler(MainPage_Loaded);
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The option lists must exist in App before setListPickerOptions binds them below.
            if(!App.listPickerOptionsLoaded)
            {
                App.loadListPickerOptions();
            }
            if (!pageInited)
            {
                setListPickerOptions();
                // Defaults are set first; when saved state is restored below, its indices replace
                // them.
                setListPickerIndex();
                versionTextBlock.Text = App.getVersion();
                pageInited = true;

                if (!App.settingsLoaded)
                {
                    App.loadSettings();
                    // 如果是從被刪除狀態重新啟動,App 便會嘗試為已儲存的查詢選項及結果恢復先前的狀態
                    if (App.trainDict.Count() > 0 && App.queryParameters.Count() > 0)
                    {
                        setTrainListBox();
                        // Each saved area is found by comparing its key with the area keys in
                        // order, and a key that is not found leaves the default index. Changing an
                        // area index runs that picker's SelectionChanged handler, which swaps in
                        // the area's cities, so areas are restored before the city loops.
                        for (int i = 0; i < App.areaList.Count; i++)
                        {
                            if (App.areaList.Keys.ToList()[i] == App.queryParameters["fromArea"].Key)
                            {
                                fromAreaPicker.SelectedIndex = i;
                            }
                            if (App.areaList.Keys.ToList()[i] == App.queryParameters["toArea"].Key)
                            {
                                toAreaPicker.SelectedIndex = i;
                            }
                        }
                        // Looks up the saved departure area's city dictionary and selects the
                        // saved station by its key, replacing the preferred city that the area
                        // handler chose.
                        var tmpcity = App.cityList[App.queryParameters["fromArea"].Key];
                        for (int i = 0; i < tmpcity.Count(); i++)
                        {
                            if (tmpcity.Keys.ToList()[i] == App.queryParameters["from"].Key)
                            {
                                fromCityPicker.SelectedIndex = i;
                            }
                        }
                        tmpcity = App.cityList[App.queryParameters["toArea"].Key];
                        for (int i = 0; i < tmpcity.Count(); i++)
                        {
                            if (tmpcity.Keys.ToList()[i] == App.queryParameters["to"].Key)
                            {
                                toCityPicker.SelectedIndex = i;
                            }
                        }
                    }
                }

                // Trial builds get the ad banner, the marketplace link and a date header that
                // mentions the trial's five-day limit.
                if (App._isTrial)
                {
                    addAdBanner();
                    showMarket.Visibility = Visibility.Visible;
                    sdatePicker.FullModeHeader = "日期 (試用版只能查詢最近五天)";
                }
            }
            App.showSplash(false);
        }

        private void addAdBanner()
        {
            // The static flag makes the banner a one-time addition; the grid is cleared first so
            // the rotator is its only child.
            if (!adBannerAdded)
            {
                adBannerAdded = true;
                bannerGrid.Children.Clear();
                bannerGrid.Children.Add(new JMapLibrary.cc.jmap.utils.ADRotator());
            }
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // On any other pivot item, Back returns to the query item and is cancelled; only on
            // the query item does it leave the page.
            if (pivot.SelectedIndex != 0)
            {
                pivot.SelectedIndex = 0;
                e.Cancel = true;
            }
            base.OnBackKeyPress(e);
        }

        private void setListPickerOptions()
        {
            fromAreaPicker.ItemsSource = App.areaList;
            toAreaPicker.ItemsSource = App.areaList;
            sdatePicker.ItemsSource = App.sdateList;
            timetableFromPicker.ItemsSource = App.timetableList;
            timetableToPicker.ItemsSource = App.timetableList;
        }

        private void fromAreaPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (fromAreaPicker.SelectedItem != null)
            {
                // Each item is a key/value pair, and its key indexes both App.cityList and
                // App.preferCity.
                string key = ((KeyValuePair<string, string>)fromAreaPicker.SelectedItem).Key;
                fromCityPicker.ItemsSource = App.cityList[key];
                fromCityPicker.SelectedIndex = App.preferCity[key];
            }
        }

        private void toAreaPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (toAreaPicker.SelectedItem != null)
            {
                string key = ((KeyValuePair<string, string>)toAreaPicker.SelectedItem).Key;
                toCityPicker.ItemsSource = App.cityList[key];
                toCityPicker.SelectedIndex = App.preferCity[key];
            }
        }

        private void setListPickerIndex()
        {
            fromAreaPicker.SelectedIndex = 0;
            toAreaPicker.SelectedIndex = 10;
            int hour = DateTime.Now.Hour;
            int from = hour;
            int to = hour+3;
            // The end hour is three after the current hour, capped at index 24. At 22:00 this
            // gives 22 and 25 capped to 24; at 10:00 it gives 10 and 13.
            if (to > 24) to = 24;
            timetableFromPicker.SelectedIndex = from;
            timetableToPicker.SelectedIndex = to;
        }

        private void ListPicker_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            (sender as ListPicker).Open();
        }

        private void SearchButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Ignores taps that arrive before the pickers have been bound and restored.
            if (pageInited)
            {
                queryTrainList();
            }
        }

        public void queryTrainList()
        {
            App.showLoading(true);
            // The current selections are copied into App.queryParameters, so the results header,
            // saving and a later restore all use the same values.
            App.queryParameters["fromArea"] = (KeyValuePair<string, string>)fromAreaPicker.SelectedItem;
            App.queryParameters["from"] = (KeyValuePair<string, string>)fromCityPicker.SelectedItem;
            App.queryParameters["toArea"] = (KeyValuePair<string, string>)toAreaPicker.SelectedItem;
            App.queryParameters["to"] = (KeyValuePair<string, string>)toCityPicker.SelectedItem;
            App.queryParameters["sdate"] = (KeyValuePair<string, string>)sdatePicker.SelectedItem;
            App.queryParameters["timetableFrom"] = (KeyValuePair<string, string>)timetableFromPicker.SelectedItem;
            App.queryParameters["timetableTo"] = (KeyValuePair<string, string>)timetableToPicker.SelectedItem;

            // Only the keys go into the query string. The start and end hour keys are joined by a
            // bar into one STime value, so keys 8 and 11 give STime=8|11.
            string queryUri = App.baseurl + "?" +
                                "SBeginStation=" + App.queryParameters["from"].Key + "&" +
                                "SEndStation=" + App.queryParameters["to"].Key + "&" +
                                "SDateTime=" + App.queryParameters["sdate"].Key + "&" +
                                "STime=" + App.queryParameters["timetableFrom"].Key + "|" + App.queryParameters["timetableTo"].Key + "&" +
                                "format=qml";

            // DoWork does no parsing itself; parsing happens in the WebClient completion callback.
            BackgroundWorker queryWorker = new BackgroundWorker();
            queryWorker.DoWork += delegate(object s, DoWorkEventArgs e)
            {
                WebClient wc = new WebClient();

                //after request leave from thread and will be finised async
                wc.OpenReadCompleted += delegate(object wbs, OpenReadCompletedEventArgs wbe)
                {
                    // A failed download goes straight to the error popup without touching the
                    // stored results.
                    if (wbe.Error != null)
                    {
                        networkError(wbe.Error.ToString());
                        return;
                    }
                    try
                    {
                        XElement xml;
                        using (System.IO.Stream stream = wbe.Result)
                        {
                            xml = XElement.Load(stream);
                        }
                        // The old results are cleared for any reply; one without a dcount
                        // attribute lists no trains, and that is saved and redrawn below.
                        App.trainDict.Clear();
                        App.oneTrainDict.Clear();
                        if (xml.Attribute("dcount") != null)
                        {
                            var elements = from el in xml.Elements("train") select el;
                            bool isDark = false;
                            foreach (XElement el in elements)
                            {
                                // Trains are keyed by trid, so a repeated trid overwrites the
                                // earlier entry while the stripe still flips. A missing attribute
                                // makes .Value throw on null, and that reply ends in the catch
                                // below.
                                App.trainDict[el.Attribute("trid").Value] = new TRATrain()
                                {
                                    trid = el.Attribute("trid").Value,
                                    depart = el.Attribute("depart").Value,
                                    arrive = el.Attribute("arrive").Value,
                                    type = el.Attribute("type").Value,
                                    train_path = el.Attribute("train_path").Value,
                                    SorM = el.Attribute("SorM").Value,
                                    note = el.Attribute("note").Value,
                                    url = el.Attribute("url").Value,
                                    background = (isDark == false) ? "#D01B658A" : "#D02691C7",
                                };
                                // Flipping the flag gives adjacent rows the two background strings
                                // in turn, starting with the first.
                                isDark = !isDark;
                            }
                        }
                        // The new results are saved before the list is redrawn.
                        App.saveSettings();
                        // UI elements can only be changed on the UI thread, so the list refresh,
                        // the switch to the results pivot item (index 1) and hiding the loader are
                        // queued there.
                        Dispatcher.BeginInvoke(() =>
                            {
                                setTrainListBox();
                                pivot.SelectedIndex = 1;
                                App.showLoading(false);
                            });
                    }
                    catch (Exception ex)
                    {
                        networkError(ex.ToString());
                    }
                };
                wc.OpenReadAsync(new Uri(queryUri, UriKind.Absolute));
            };
            queryWorker.RunWorkerAsync();
        }

        private void networkError(string err)
        {
            App.loadSettings();
            // This may be called from the download callback thread, where the root visual may not
            // be read, so the popup and the loading indicator are updated through the deployment's
            // Dispatcher.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                toast.showPopUp("目前無法取得車次資訊");
                App.showLoading(false);
            });
        }

        private void setTrainListBox()
        {
            tableTH1From.Text = App.queryParameters["from"].Value;
            tableTH1To.Text = App.queryParameters["to"].Value;
            tableTH1.Visibility = Visibility.Visible;
            noQueryText.Visibility = Visibility.Collapsed;
            noResultText.Visibility = Visibility.Collapsed;
            // Clearing ItemsSource first makes the assignment below take effect even when the same
            // values collection object is given again.
            trainListBox.ItemsSource = null;
            if (App.trainDict.Count > 0)
            {
                // The second header line shows the date, then the start hour, 至 and the end hour.
                tableTH2.Text = App.queryParameters["sdate"].Value + " " + App.queryParameters["timetableFrom"].Value + "至" + App.queryParameters["timetableTo"].Value;
                trainListBox.ItemsSource = App.trainDict.Values;
                trainListStackPanel.Visibility = Visibility.Visible;
                tableTH1.Visibility = Visibility.Visible;
                noQueryText.Visibility = Visibility.Collapsed;
                noResultText.Visibility = Visibility.Collapsed;
            }
            else
            {
                // With an empty dictionary the station header stays, the list is hidden and the
                // no-result text is shown.
                trainListStackPanel.Visibility = Visibility.Collapsed;
                tableTH1.Visibility = Visibility.Visible;
                noQueryText.Visibility = Visibility.Collapsed;
                noResultText.Visibility = Visibility.Visible;
            }
        }

        private void trainListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting SelectedIndex to -1 at the end runs this handler again with -1, which this
            // check skips; the reset also lets the same train be chosen again.
            if (pageInited && (sender as ListBox).SelectedIndex != -1)
            {
                TRATrain t = (sender as ListBox).SelectedItem as TRATrain;
                // The train id is passed to the single-train page in the query string.
                NavigationService.Navigate(new Uri("/oneTrainPage.xaml?trid=" + t.trid, UriKind.Relative));
            }
            (sender as ListBox).SelectedIndex = -1;
        }

        private void noQueryText_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            pivot.SelectedIndex = 0;
        }

        private void tableTH1_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The station name is read from the first TextBlock inside the tapped header panel and
            // passed to the map page as it is.
            string stationName = ((sender as StackPanel).Children[0] as TextBlock).Text;
            NavigationService.Navigate(new Uri("/MapPage.xaml?station=" + stationName, UriKind.Relative));
        }

        private void netBookingGrid_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Opens the online booking site in the phone's browser.
            WebBrowserTask browser = new WebBrowserTask();
            browser.Uri = new Uri("http://railway.hinet.net/");
            browser.Show();
        }

        private void phoneBookingGrid_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            string message = "預約訂票可以預約兩週內的車票（不包含今天），並請於預約的兩日內完成取票。";
            // MessageBox.Show with only a message offers a single OK button, and the call is
            // placed only when OK comes back.
            MessageBoxResult result = MessageBox.Show(message);
            if (result == MessageBoxResult.OK)
            {
                PhoneCallTask phoneCallTask = new PhoneCallTask();

                phoneCallTask.DisplayName = "台鐵語音訂票";
                phoneCallTask.PhoneNumber = "024121111p333";

                phoneCallTask.Show();
            }
        }

        private void bannerGrid_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Tapping the ad banner opens the marketplace view.
            App.showMarketPlace(true);
        }
    }

    /// <summary>
    /// No values are given, so the members are numbered from zero in declaration order: Hybrid is 0
    /// and WaterOverlay is 4.
    /// </summary>
    public enum GoogleTileTypes
    {
        Hybrid,
        Physical,
        Street,
        Satellite,
        WaterOverlay
    }
}
