/*
 * Shows summary information for one train taken from App.trainDict and lets the user fetch that
 * train's full stop list. OnNavigatedTo records the trid parameter, and the Loaded handler fills
 * the headers and binds the info grid once, tracked by pageInited. The detail button goes straight
 * to oneTrainDetailPage when App.oneTrainDict already caches the train. Otherwise it downloads the
 * stops, caches them and then navigates. Other taps open a station map or offer to call a phone
 * booking line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.ComponentModel;
using System.Windows.Threading;
using Microsoft.Phone.Tasks;

namespace TRA
{
    public partial class oneTrainPage : PhoneApplicationPage
    {
        /// <summary>
        /// This becomes true only after the first successful fill. Until then, taps on the detail
        /// button do nothing.
        /// </summary>
        bool pageInited = false;
        String trid = "";//for Tap Detail button
        
        // 建構函式
        public oneTrainPage()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(oneTrainPage_Loaded);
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

        void oneTrainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again, for example when the user comes back from the detail page, so
            // the fill runs only once.
            if (!pageInited && trid != "")
            {
                // The trid must be a key in App.trainDict or the indexer throws.
                TRATrain train = App.trainDict[trid];
                tableTH1From.Text = App.queryParameters["from"].Value;
                tableTH1To.Text = App.queryParameters["to"].Value;
                tableTH2.Text = "車次" + train.trid + " " + train.depart +
                        "出發 " + train.arrive + "抵達";
                // Bindings inside infoGrids read this train's properties, such as its derived
                // display strings.
                infoGrids.DataContext = train;
                infoGrid40.Text = App.queryParameters["from"].Value;
                infoGrid50.Text = App.queryParameters["to"].Value;

                pageInited = true;
            }
            
            // The panel is shown even when no trid was supplied.
            ContentPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void DetailButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (pageInited)
            {
                TRATrain train = App.trainDict[trid];
                // The train number is the cache key, so each train is downloaded at most once
                // while its entry remains.
                if (App.oneTrainDict.ContainsKey(train.trid))
                {
                    //in the cache
                    //goto the detail page
                    this.NavigationService.Navigate(new Uri("/oneTrainDetailPage.xaml?trid=" + train.trid, UriKind.Relative));
                }
                else
                {
                    //query 0.1.2/query_one_train/?=7212-20140321-238
                    queryOneTrain(train);
                }

            }
        }

        /// <summary>
        /// Starts the download from a BackgroundWorker. The completion callback parses the XML
        /// reply into a OneTrain, stores it, and marshals navigation back to the UI thread. Any
        /// network or parse failure goes through networkError, which hides the loading indicator
        /// again.
        /// </summary>
        public void queryOneTrain(TRATrain train)
        {
            App.showLoading(true);
            // The stored url keeps "amp;" from escaped XML, so "&amp;" becomes "&" before it is
            // used as a query string.
            String queryUri = App.baseurl + "query_one_train/?" + train.url.Replace("amp;","&") + "&format=qml";


            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork += delegate(object s, DoWorkEventArgs e)
            {
                WebClient wb = new WebClient();
                wb.OpenReadCompleted += delegate(object wbs, OpenReadCompletedEventArgs wbe)
                {
                    // Returning here avoids reading wbe.Result, which throws when the request
                    // failed.
                    if (wbe.Error != null)
                    {
                        //not reachable
                        networkError(wbe.Error.ToString());
                        return;
                    }

                    try
                    {
                        
                        XElement stElm;
                        using (System.IO.Stream stream = wbe.Result)
                        {
                            stElm = XElement.Load(stream);
                        }
                        // Each train child element is one stop with name and atime attributes. A
                        // missing attribute throws, and the catch below turns that into the same
                        // user message as a network failure.
                        var selectTimetable = from el in stElm.Elements("train")
                                         select el;

                        OneTrain oneTrain = new OneTrain();
                        // Row colours alternate: the first stop gets #D01B658A, the second
                        // #D02691C7, the third #D01B658A again, and so on.
                        bool isDark = false;
                        foreach (var st in selectTimetable)
                        {
                            
                            oneTrain.timetables.Add(
                                new TimeTable() { name = st.Attribute("name").Value
                                    , atime = st.Attribute("atime").Value
                                    , background = !isDark ? "#D01B658A" : "#D02691C7"
                                });
                            isDark = !isDark;
                        }
                        

                        //add parameters to cache
                        App.oneTrainDict[train.trid] = oneTrain;
                        App.saveSettings();

                        // Navigation has to run on the UI thread, so it is queued on the
                        // dispatcher instead of being called from the download callback.
                        Deployment.Current.Dispatcher.BeginInvoke(delegate()
                        {
                            //goto the detail page
                            this.NavigationService.Navigate(new Uri("/oneTrainDetailPage.xaml?trid=" + train.trid, UriKind.Relative));
                        }); 

                    }
                    catch (Exception se)
                    {
                        networkError(se.ToString());
                    }
                };

                wb.OpenReadAsync(new Uri(queryUri));

            };

            bgWorker.RunWorkerAsync();
        }

        private void networkError(String err)
        {
            // This is queued on the dispatcher because it is called from the download callback.
            // The user sees one fixed message and the loading indicator is hidden so the page can
            // be used again.
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                this.toast.showPopUp("目前無法取得車次資訊");
                App.showLoading(false);
            });           

        }

        private void TRA2Button_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            string messageBoxText = "預約訂票可以預約兩週內的車票（不包含今天），並請於預約的兩日內完成取票。";
            // A message box with only text offers just an OK button. The call is placed only when
            // the result is OK.
            MessageBoxResult result = MessageBox.Show(messageBoxText);

            if (result == MessageBoxResult.OK)
            {
                PhoneCallTask phoneCallTask = new PhoneCallTask();

                phoneCallTask.DisplayName = "台鐵語音訂票";
                phoneCallTask.PhoneNumber = "024121111p333";

                phoneCallTask.Show();
            }
        }

        private void tableTH1_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // This relies on the tapped StackPanel's first child being the TextBlock that holds
            // the station name.
            string station = ((sender as StackPanel)
                .Children[0] as TextBlock).Text;
            this.NavigationService.Navigate(new Uri("/MapPage.xaml?station=" + station, UriKind.Relative));

        }






    }
}
