using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Host;
using JMapLibrary.cc.jmap.utils;
using TRA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// Each test starts the app afresh the way the host does, against the stand-in service on
    /// 127.0.0.1, and types the host's input.
    /// </summary>
    public class Jobs
    {
        /// <summary>
        /// Runs once, when the class is first used, so all tests talk to the same service and port.
        /// </summary>
        static string service = serve();
        /// <summary>
        /// Taken once at class load, so every date and hour assertion compares against this moment
        /// rather than the moment each test runs.
        /// </summary>
        static DateTime today = DateTime.Now;

        /// <summary>
        /// Asks the OS for a free port by binding port 0, reads the port it chose, and releases it
        /// so that HttpListener can take it. The returned base URL ends in "/tra/", and the service
        /// answers any path under its root prefix.
        /// </summary>
        static string serve()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Service.Timetable.start(port);
            return "http://127.0.0.1:" + port + "/tra/";
        }

        /// <summary>
        /// Fresh static state of the platform and the app, then the host's start.
        /// </summary>
        static void start(string storage = null, string url = null, bool full = false)
        {
            // Without a folder each start gets a new empty one, so nothing saved by an earlier
            // test leaks in; the restart tests pass the same folder twice.
            storage ??= Directory.CreateTempSubdirectory().FullName;
            // License's assembly is reset before its values are set, because resetting afterwards
            // would put License.full back to its default and undo the choice.
            fresh(typeof(License).Assembly);
            IsolatedStorageSettings.folder = storage;
            License.full = full;
            // The app assembly is reset last, so its type initializers run after the platform's
            // statics are fresh and configured.
            fresh(typeof(App).Assembly);
            // The service URL comes from serve unless a test passes another base URL.
            Phone.start(url ?? service, storage);
        }

        /// <summary>
        /// Every static field back to its default, then the type initializer runs again (called
        /// directly: reflection does not rerun one that has run).
        /// </summary>
        static unsafe void fresh(Assembly assembly)
        {
            // Types whose names begin with "<" are skipped, as are open generic types, whose
            // static fields cannot be set until the type is closed.
            foreach (Type t in assembly.GetTypes().Where(t => !t.Name.StartsWith("<") && !t.ContainsGenericParameters))
            {
                // Forces the runtime's own single run of the initializer now, if it has not run
                // yet, so it cannot fire later on first access and overwrite the state set up by
                // the direct call below.
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                // Constants and readonly static fields are left alone; only fields that SetValue
                // can assign are reset.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral && !f.IsInitOnly))
                {
                    // Value types get their default, for example 0 for an int or false for a bool,
                    // by creating a default instance; every reference field becomes null.
                    f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                }
                if (t.TypeInitializer != null)
                {
                    ((delegate*<void>)t.TypeInitializer.MethodHandle.GetFunctionPointer())();
                }
            }
        }

        /// <summary>
        /// Types the input into the host; returns what it printed.
        /// </summary>
        static string run(params string[] input)
        {
            // Output starts empty on each call, so the returned text holds only what this call's
            // input caused.
            StringWriter output = new StringWriter();
            // Commands are joined one per line; run() with no arguments gives an empty reader, so
            // the host prints its current screen and nothing more.
            Phone.run(new StringReader(string.Join("\n", input)), output);
            return output.ToString();
        }

        /// <summary>
        /// The last screen the host printed, and what came after it.
        /// </summary>
        static string last(string output)
        {
            // Screens begin with "== /", as in "== /MainPage.xaml"; if nothing of that form was
            // printed, LastIndexOf gives -1 and Substring throws.
            return output.Substring(output.LastIndexOf("== /"));
        }

        static string line(string screen, string name)
        {
            // Matches on the name followed by ": ", so "toCityPicker" finds "toCityPicker: [7] 高雄
            // of ..."; if no line matches, First throws and the test fails.
            return screen.Split('\n').First(l => l.StartsWith(name + ": "));
        }

        [Fact]
        public void Launch_fills_the_query_form_in_trial()
        {
            start();
            string s = last(run());
            // The area list has 19 entries, joined by ", " on the picker's line.
            Assert.Equal(19, line(s, "fromAreaPicker").Split(", ").Length);
            Assert.StartsWith("fromAreaPicker: [0] 台北地區 of", line(s, "fromAreaPicker"));
            Assert.StartsWith("fromCityPicker: [19] 臺北 of", line(s, "fromCityPicker"));
            Assert.StartsWith("toAreaPicker: [10] 高雄地區 of", line(s, "toAreaPicker"));
            Assert.StartsWith("toCityPicker: [7] 高雄 of", line(s, "toCityPicker"));
            string dates = line(s, "sdatePicker");
            Assert.StartsWith("sdatePicker: [0] " + today.ToString("yyyy/MM/dd") + "(", dates);
            Assert.Equal(5, dates.Split(", ").Length);
            Assert.EndsWith("; header 日期 (試用版只能查詢最近五天)", dates);
            // The first date key uses the year minus 1911, so in 2024 the key starts "113/"
            // followed by the month and day.
            Assert.Equal((today.Year - 1911) + today.ToString("/MM/dd"), App.sdateList.Keys.First());
            Assert.StartsWith("timetableFromPicker: [" + today.Hour + "] " + today.ToString("HH") + ":00", line(s, "timetableFromPicker"));
            // The end hour is three hours after the current hour, capped at index 24; at 9 o'clock
            // it is 12, and at 22 o'clock it is 24, not 25.
            Assert.StartsWith("timetableToPicker: [" + Math.Min(today.Hour + 3, 24) + "]", line(s, "timetableToPicker"));
            Assert.Contains("versionTextBlock: 版本編號 1.0.2(t)\n", s);
            Assert.Contains("showMarket: 購買完整版\n", s);
            Assert.Contains("bannerGrid: ADRotator\n", s);
            Assert.DoesNotContain("popup:", s);
        }

        [Fact]
        public void Choosing_an_area_swaps_in_its_stations_at_the_preferred_one()
        {
            start();
            // Picking an area replaces the station list, and the check is that the selected index
            // lands on that area's preferred station rather than on 0.
            string s = last(run("select fromAreaPicker 13", "select toAreaPicker 12"));
            Assert.StartsWith("fromCityPicker: [18] 花蓮 of 富里,", line(s, "fromCityPicker"));
            Assert.StartsWith("toCityPicker: [7] 台東 of 古莊,", line(s, "toCityPicker"));
        }

        [Fact]
        public void Search_lists_the_trains_on_the_results_item()
        {
            start();
            // Picker indexes 7 and 10 give the window 07:00 to 10:00, which the service receives
            // as STime 0700|1000. The two matching trains come back ordered by departure.
            string s = last(run("select timetableFromPicker 7", "select timetableToPicker 10", "tap SearchButton"));
            Assert.Contains("pivot: item 1\n", s);
            Assert.Contains("tableTH1: 臺北 高雄\n", s);
            Assert.Contains("tableTH2: " + today.ToString("yyyy/MM/dd") + "(", s);
            Assert.Contains(" 07:00至10:00\n", s);
            Assert.Contains("trainListBox: \n  #D01B658A 105 #D0EFD40B 自強 08:00 12:25\n  #D02691C7 511 #D0D0641C 莒光 09:10 14:45\n", s);
            Assert.Contains("noResultText: (collapsed)", s);
            Assert.DoesNotContain("popup:", s);
        }

        [Fact]
        public void Search_with_no_train_shows_noResultText()
        {
            start();
            // Index 1 makes the window end at 01:00, which no train in the timetable file falls
            // within.
            string s = last(run("select timetableToPicker 1", "tap SearchButton"));
            Assert.Contains("noResultText: 查無車次\n", s);
            Assert.Contains("trainListStackPanel: (collapsed)", s);
            Assert.Contains("tableTH1: 臺北 高雄\n", s);
        }

        [Fact]
        public void Search_with_the_service_down_shows_the_toast_and_keeps_the_last_results()
        {
            start();
            run("select timetableFromPicker 7", "select timetableToPicker 10", "tap SearchButton");
            // Nothing listens on port 1 of the loopback address, so the next search request fails.
            App.baseurl = "http://127.0.0.1:1/tra/";
            // The pivot is moved back to the query form first, since the search above left it on
            // the results item.
            string s = last(run("select pivot 0", "select timetableToPicker 8", "tap SearchButton"));
            Assert.Contains("popup: 目前無法取得車次資訊\n", s);
            Assert.DoesNotContain("popup: 讀取中", s);
            // The rows from the first, successful search remain after the failure.
            Assert.Contains("trainListBox: \n  #D01B658A 105 #D0EFD40B 自強 08:00 12:25\n  #D02691C7 511", s);
        }

        [Fact]
        public void Picking_a_train_opens_oneTrainPage_and_clears_the_selection()
        {
            start();
            string s = last(run("select timetableFromPicker 7", "select timetableToPicker 10", "tap SearchButton", "select trainListBox 0"));
            Assert.StartsWith("== /oneTrainPage.xaml?trid=105", s);
            Assert.Contains("tableTH2: 車次105 08:00出發 12:25抵達\n", s);
            Assert.Contains("infoGrids: 自強 西部幹線 山 備註：每日行駛 臺北 高雄\n", s);
            // The same row again opens it again; a train with no note hides the note.
            Assert.StartsWith("== /oneTrainPage.xaml?trid=105", last(run("back", "select trainListBox 0")));
            s = last(run("back", "select trainListBox 1"));
            Assert.Contains("infoGrids: 莒光 西部幹線 海 臺北 高雄\n", s);
        }

        [Fact]
        public void Detail_button_lists_the_stops_then_takes_them_from_the_cache()
        {
            start();
            run("select timetableFromPicker 7", "select timetableToPicker 10", "tap SearchButton");
            // Kept so that its identity can be compared after another page has shown the popup.
            object loading = App.loadingPopup.Child;
            string s = last(run("select trainListBox 0", "tap DetailButton"));
            Assert.StartsWith("== /oneTrainDetailPage.xaml?trid=105", s);
            // The loading popup is built once.
            Assert.Same(loading, App.loadingPopup.Child);
            Assert.Contains("tableTH2: 車次105 時刻表詳細\n", s);
            Assert.Contains("timeTableListBox: \n  #D01B658A 松山 -\n  #D02691C7 臺北 08:00\n", s);
            Assert.Contains("  #D01B658A 高雄 12:25\n", s);
            Assert.DoesNotContain("popup:", s);
            // With the service unreachable from here on, the second detail view can only show its
            // stops because they came from the cache.
            App.baseurl = "http://127.0.0.1:1/tra/";
            s = last(run("back", "tap DetailButton"));
            Assert.StartsWith("== /oneTrainDetailPage.xaml?trid=105", s);
            Assert.DoesNotContain("popup:", s);
        }

        [Fact]
        public void Booking_opens_the_site_and_dials_the_number()
        {
            start();
            // The message is checked against all the output, not just the last screen, because the
            // dialog prints before the screens that follow it.
            string s = run("select pivot 2", "tap netBookingGrid", "tap phoneBookingGrid", "cancel");
            Assert.Contains("message:  預約訂票可以預約兩週內的車票（不包含今天），並請於預約的兩日內完成取票。", s);
            Assert.Contains("launcher: WebBrowserTask http://railway.hinet.net/\n", last(s));
            // Cancel on the dialog above dials nothing, and OK here dials.
            Assert.Contains("launcher: PhoneCallTask 024121111p333 台鐵語音訂票\n", last(run("tap phoneBookingGrid", "ok")));
            // Restarts so the same number can be checked from TRA2Button on oneTrainPage, reached
            // through a search.
            start();
            s = last(run("select timetableFromPicker 7", "select timetableToPicker 10", "tap SearchButton", "select trainListBox 0", "tap TRA2Button", "ok"));
            Assert.Contains("launcher: PhoneCallTask 024121111p333 台鐵語音訂票\n", s);
        }

        [Fact]
        public void Station_header_opens_the_map_on_each_page()
        {
            string taipei = "titleText: 臺北車站\nmap: centre 25.0479239, 121.517081\npushpinLayer: Pushpin\npushpin: at 25.0479239, 121.517081\n";
            start();
            Assert.Contains(taipei, last(run("select timetableFromPicker 7", "select timetableToPicker 10", "tap SearchButton", "tap tableTH1From")));
            // Kept to show that returning to MainPage reuses the splash instead of building a new
            // one.
            object splash = App.mySplash.Child;
            Assert.StartsWith("== /MainPage.xaml", last(run("back")));
            // MainPage loads again and closes the splash, which is built once.
            Assert.Same(splash, App.mySplash.Child);
            string s = last(run("select trainListBox 0", "tap tableTH1To"));
            Assert.Contains("titleText: 高雄車站\nmap: centre 22.6396198, 120.3021106\npushpinLayer: Pushpin\n", s);
            Assert.StartsWith("== /oneTrainPage.xaml", last(run("back")));
            Assert.Contains(taipei, last(run("tap DetailButton", "tap tableTH1From")));
            Assert.StartsWith("== /oneTrainDetailPage.xaml", last(run("back")));
        }

        [Fact]
        public void Station_not_in_the_file_shows_no_pin()
        {
            start();
            // Area 12 with station 12 is 月美, which has no coordinates, so the map gets no centre
            // and the pin layer is hidden.
            string s = last(run("select fromAreaPicker 12", "select fromCityPicker 12", "tap SearchButton", "tap tableTH1From"));
            Assert.Contains("titleText: 月美車站\nmap: centre \npushpinLayer: (collapsed)\n", s);
        }

        [Fact]
        public void Restart_brings_back_the_last_query_and_its_trains()
        {
            string storage = Directory.CreateTempSubdirectory().FullName;
            start(storage);
            // "quit" ends the host so that the query and its results are saved to the shared
            // folder before the second start.
            run("select fromAreaPicker 12", "select fromCityPicker 15", "select toAreaPicker 14", "select timetableFromPicker 14", "select timetableToPicker 15", "tap SearchButton", "quit");
            // The second start resets every static, so anything shown afterwards can only have
            // come from the storage folder.
            start(storage);
            string s = last(run());
            Assert.StartsWith("fromAreaPicker: [12] 台東地區", line(s, "fromAreaPicker"));
            Assert.StartsWith("fromCityPicker: [15] 池上", line(s, "fromCityPicker"));
            Assert.StartsWith("toAreaPicker: [14] 宜蘭地區", line(s, "toAreaPicker"));
            Assert.StartsWith("toCityPicker: [12] 宜蘭", line(s, "toCityPicker"));
            Assert.Contains("tableTH1: 池上 宜蘭\n", s);
            Assert.Contains(" 14:00至15:00\n", s);
            Assert.Contains("trainListBox: \n  #D01B658A 172 #D0EFD40B 自強 14:40 17:30\n", s);
        }

        [Fact]
        public void First_run_shows_noQueryText_and_saves_the_three_keys()
        {
            string storage = Directory.CreateTempSubdirectory().FullName;
            start(storage);
            string s = last(run());
            Assert.Contains("noQueryText: 尚未查詢，請先設定查詢條件\n", s);
            Assert.Contains("trainListStackPanel: (collapsed)", s);
            // Settings are written to a file named "__ApplicationSettings" in the storage folder,
            // and the keys appear in it in quotes.
            string saved = File.ReadAllText(Path.Combine(storage, "__ApplicationSettings"));
            Assert.Contains("\"trainDict\"", saved);
            Assert.Contains("\"oneTrainDict\"", saved);
            Assert.Contains("\"queryParameters\"", saved);
        }

        [Fact]
        public void Buy_asks_first_and_only_OK_opens_the_store()
        {
            start();
            // Cancel on the purchase question must launch nothing.
            string s = run("tap showMarket", "cancel");
            Assert.Contains("message: 感謝您使用試用版 完整版可以解除所有功能限制，前往購買完整版？", s);
            Assert.DoesNotContain("launcher:", s);
            // The banner leads to the same question as showMarket, and OK opens the store; the
            // version still reads trial afterwards.
            s = last(run("tap bannerGrid", "ok"));
            Assert.Contains("launcher: MarketplaceDetailTask this app\n", s);
            Assert.Contains("versionTextBlock: 版本編號 1.0.2(t)\n", s);
        }

        [Fact]
        public void Full_licence_has_30_dates_and_no_ad()
        {
            // With the full licence the date list grows from 5 to 30, and the trial note is
            // dropped from the header.
            start(full: true);
            string s = last(run());
            string dates = line(s, "sdatePicker");
            Assert.Equal(30, dates.Split(", ").Length);
            Assert.EndsWith("; header 日期", dates);
            Assert.Contains("versionTextBlock: 版本編號 1.0.2(p)\n", s);
            Assert.Contains("showMarket: (collapsed)\n", s);
            Assert.Contains("bannerGrid: \n", s);
        }

        [Fact]
        public void Back_key_and_noQueryText_return_to_the_query_form()
        {
            start();
            // Tapping the no-query text on the results item returns to item 0.
            Assert.Contains("pivot: item 0\n", last(run("select pivot 1", "tap noQueryText")));
            string s = last(run("select pivot 2", "back"));
            Assert.Contains("pivot: item 0\n", s);
            Assert.DoesNotContain("app closed", s);
            // Back on item 0 is not handled by the page, so the host closes the app.
            Assert.EndsWith("app closed\n", run("back"));
        }
    }
}
