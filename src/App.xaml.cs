/*
 * Holds the app's shared static state and start-up logic: station and date picker data, the
 * persisted train and query dictionaries, two popups, and the trial-licence state.
 * loadListPickerOptions fills area, station, date and hour tables once; the date table depends on
 * _isTrial, which CheckLicense sets during the Launching event. loadSettings and saveSettings move
 * trainDict, oneTrainDict and queryParameters between memory and IsolatedStorageSettings under
 * keys named after the fields. showSplash and showLoading queue their work on the UI dispatcher,
 * so background code can call them. The constructor builds a TransitionFrame, which becomes the
 * root visual only after its first navigation.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using Microsoft.Devices;
using Microsoft.Xna.Framework;
using System.IO.IsolatedStorage;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Navigation;
using JMapLibrary.cc.jmap.utils;
using Microsoft.Phone.Tasks;

namespace TRA
{
    public partial class App : Application
    {
        // base url for communicate with webservice
        public static string baseurl = "http://timetable.example/tra/";

        /// <summary>
        /// These three dictionaries are shared by every page and persisted by saveSettings under
        /// the keys "trainDict", "oneTrainDict" and "queryParameters"; loadSettings replaces the
        /// instances rather than filling them, so code holding an older reference will not see
        /// reloaded data.
        /// </summary>
        public static Dictionary<string, TRATrain> trainDict = new Dictionary<string, TRATrain>();
        public static Dictionary<string, OneTrain> oneTrainDict = new Dictionary<string, OneTrain>();
        public static Dictionary<string, KeyValuePair<string, string>> queryParameters = new Dictionary<string, KeyValuePair<string, string>>();

        public static string versionNo = "1.0.2";
        /// <summary>
        /// Stays empty until CheckLicense sets it to "t" or "p".
        /// </summary>
        public static string versionStr = "";
 
        /// <summary>
        /// Concatenates versionNo with versionStr in parentheses, so before CheckLicense runs the
        /// result ends in "1.0.2()", and afterwards in "1.0.2(t)" or "1.0.2(p)".
        /// </summary>
        public static string getVersion()
        {
            return "版本編號 " + versionNo + "(" + versionStr + ")";
        }

        /// <summary>
        /// Guard for loadListPickerOptions; it is set only after every table has been filled.
        /// </summary>
        public static bool listPickerOptionsLoaded = false;
        public static Dictionary<string, string> areaList = new Dictionary<string, string>();
        public static Dictionary<string, Dictionary<string, string>> cityList = new Dictionary<string,Dictionary<string,string>>();
        /// <summary>
        /// One int per area, keyed by the same strings as areaList and cityList ("0" to "18").
        /// </summary>
        public static Dictionary<string, int> preferCity = new Dictionary<string, int>();
        /// <summary>
        /// Maps a date key with a shifted year to a display string; see the fill loop in
        /// loadListPickerOptions.
        /// </summary>
        public static Dictionary<string, string> sdateList = new Dictionary<string, string>();
        public static Dictionary<string, string> timetableList = new Dictionary<string, string>();

        /// <summary>
        /// Fills all picker tables once per process. Later calls return at once, so the date list
        /// keeps the days and the trial length that were in effect on the first call. If an Add
        /// below throws, the flag stays false and the next call clears the tables and starts again.
        /// </summary>
        public static void loadListPickerOptions()
        {
            if (App.listPickerOptionsLoaded) return;

            // ###### init areaList #######
            App.areaList.Clear();
            // Indexer assignment overwrites, so rerunning this block cannot throw; the string keys
            // "0" to "18" are shared with preferCity and cityList.
            App.areaList["0"] = "台北地區";
            App.areaList["1"] = "桃園地區";
            App.areaList["2"] = "新竹地區";
            App.areaList["3"] = "苗栗地區";
            App.areaList["4"] = "台中地區";
            App.areaList["5"] = "彰化地區";
            App.areaList["6"] = "南投地區";
            App.areaList["7"] = "雲林地區";
            App.areaList["8"] = "嘉義地區";
            App.areaList["9"] = "台南地區";
            App.areaList["10"] = "高雄地區";
            App.areaList["11"] = "屏東地區";
            App.areaList["12"] = "台東地區";
            App.areaList["13"] = "花蓮地區";
            App.areaList["14"] = "宜蘭地區";
            App.areaList["15"] = "平溪線";
            App.areaList["16"] = "內灣線";
            App.areaList["17"] = "集集線";
            App.areaList["18"] = "沙崙線";

            // ###### init preferCity #####
            App.preferCity.Clear();
            App.preferCity["0"] = 19;
            App.preferCity["1"] = 0;
            App.preferCity["2"] = 4;
            App.preferCity["3"] = 12;
            App.preferCity["4"] = 14;
            App.preferCity["5"] = 0;
            App.preferCity["6"] = 4;
            App.preferCity["7"] = 2;
            App.preferCity["8"] = 3;
            App.preferCity["9"] = 10;
            App.preferCity["10"] = 7;
            App.preferCity["11"] = 1;
            App.preferCity["12"] = 7;
            App.preferCity["13"] = 18;
            App.preferCity["14"] = 12;
            App.preferCity["15"] = 1;
            App.preferCity["16"] = 9;
            App.preferCity["17"] = 4;
            App.preferCity["18"] = 1;

            // ####### init cityList #######
            App.cityList.Clear();
            // Each area gets its own inner dictionary keyed by station code. Add throws
            // ArgumentException on a duplicate code within one area, but the same code may appear
            // in several areas, as 1207 does in "5", "6" and "17", 1806 in "0" and "15", and 1025
            // in "2" and "16".
            App.cityList["0"] = new Dictionary<string, string>();
            App.cityList["0"].Add("1810", "福隆");
            App.cityList["0"].Add("1809", "貢寮");
            App.cityList["0"].Add("1808", "雙溪");
            App.cityList["0"].Add("1807", "牡丹");
            App.cityList["0"].Add("1806", "三貂嶺");
            App.cityList["0"].Add("1805", "侯硐");
            App.cityList["0"].Add("1804", "瑞芳");
            App.cityList["0"].Add("1803", "四腳亭");
            App.cityList["0"].Add("1802", "暖暖");
            App.cityList["0"].Add("1001", "基隆");
            App.cityList["0"].Add("1029", "三坑");
            App.cityList["0"].Add("1002", "八堵");
            App.cityList["0"].Add("1003", "七堵");
            App.cityList["0"].Add("1030", "百福");
            App.cityList["0"].Add("1004", "五堵");
            App.cityList["0"].Add("1005", "汐止");
            App.cityList["0"].Add("1031", "汐科");
            App.cityList["0"].Add("1006", "南港");
            App.cityList["0"].Add("1007", "松山");
            App.cityList["0"].Add("1008", "臺北");
            App.cityList["0"].Add("1009", "萬華");
            App.cityList["0"].Add("1011", "板橋");
            App.cityList["0"].Add("1032", "浮洲");
            App.cityList["0"].Add("1012", "樹林");
            App.cityList["0"].Add("1013", "山佳");
            App.cityList["0"].Add("1014", "鶯歌");
            App.cityList["1"] = new Dictionary<string, string>();
            App.cityList["1"].Add("1015", "桃園");
            App.cityList["1"].Add("1016", "內壢");
            App.cityList["1"].Add("1017", "中壢");
            App.cityList["1"].Add("1018", "埔心");
            App.cityList["1"].Add("1019", "楊梅");
            App.cityList["1"].Add("1020", "富岡");
            App.cityList["2"] = new Dictionary<string, string>();
            App.cityList["2"].Add("1021", "湖口");
            App.cityList["2"].Add("1022", "新豐");
            App.cityList["2"].Add("1023", "竹北");
            App.cityList["2"].Add("1024", "北新竹");
            App.cityList["2"].Add("1025", "新竹");
            App.cityList["2"].Add("1026", "香山");
            App.cityList["3"] = new Dictionary<string, string>();
            App.cityList["3"].Add("1027", "崎頂");
            App.cityList["3"].Add("1028", "竹南");
            App.cityList["3"].Add("1102", "談文");
            App.cityList["3"].Add("1104", "大山");
            App.cityList["3"].Add("1105", "後龍");
            App.cityList["3"].Add("1106", "龍港");
            App.cityList["3"].Add("1107", "白沙屯");
            App.cityList["3"].Add("1108", "新埔");
            App.cityList["3"].Add("1109", "通霄");
            App.cityList["3"].Add("1110", "苑裡");
            App.cityList["3"].Add("1302", "造橋");
            App.cityList["3"].Add("1304", "豐富");
            App.cityList["3"].Add("1305", "苗栗");
            App.cityList["3"].Add("1307", "南勢");
            App.cityList["3"].Add("1308", "銅鑼");
            App.cityList["3"].Add("1310", "三義");
            App.cityList["4"] = new Dictionary<string, string>();
            App.cityList["4"].Add("1111", "日南");
            App.cityList["4"].Add("1112", "大甲");
            App.cityList["4"].Add("1113", "臺中港");
            App.cityList["4"].Add("1114", "清水");
            App.cityList["4"].Add("1115", "沙鹿");
            App.cityList["4"].Add("1116", "龍井");
            App.cityList["4"].Add("1117", "大肚");
            App.cityList["4"].Add("1118", "追分");
            App.cityList["4"].Add("1321", "成功");
            App.cityList["4"].Add("1314", "泰安");
            App.cityList["4"].Add("1315", "后里");
            App.cityList["4"].Add("1317", "豐原");
            App.cityList["4"].Add("1318", "潭子");
            App.cityList["4"].Add("1323", "太原");
            App.cityList["4"].Add("1319", "臺中");
            App.cityList["4"].Add("1322", "大慶");
            App.cityList["4"].Add("1320", "烏日");
            App.cityList["4"].Add("1324", "新烏日");
            App.cityList["5"] = new Dictionary<string, string>();
            App.cityList["5"].Add("1120", "彰化");
            App.cityList["5"].Add("1202", "花壇");
            App.cityList["5"].Add("1240", "大村");
            App.cityList["5"].Add("1203", "員林");
            App.cityList["5"].Add("1204", "永靖");
            App.cityList["5"].Add("1205", "社頭");
            App.cityList["5"].Add("1206", "田中");
            App.cityList["5"].Add("1207", "二水");
            // Areas "6" and "17" receive the same seven station codes in the same order.
            App.cityList["6"] = new Dictionary<string, string>();
            App.cityList["6"].Add("1207", "二水");
            App.cityList["6"].Add("2702", "源泉");
            App.cityList["6"].Add("2703", "濁水");
            App.cityList["6"].Add("2704", "龍泉");
            App.cityList["6"].Add("2705", "集集");
            App.cityList["6"].Add("2706", "水里");
            App.cityList["6"].Add("2707", "車埕");
            App.cityList["7"] = new Dictionary<string, string>();
            App.cityList["7"].Add("1208", "林內");
            App.cityList["7"].Add("1209", "石榴");
            App.cityList["7"].Add("1210", "斗六");
            App.cityList["7"].Add("1211", "斗南");
            App.cityList["7"].Add("1212", "石龜");
            App.cityList["8"] = new Dictionary<string, string>();
            App.cityList["8"].Add("1213", "大林");
            App.cityList["8"].Add("1214", "民雄");
            App.cityList["8"].Add("1241", "嘉北");
            App.cityList["8"].Add("1215", "嘉義");
            App.cityList["8"].Add("1217", "水上");
            App.cityList["8"].Add("1218", "南靖");
            App.cityList["9"] = new Dictionary<string, string>();
            App.cityList["9"].Add("1219", "後壁");
            App.cityList["9"].Add("1220", "新營");
            App.cityList["9"].Add("1221", "柳營");
            App.cityList["9"].Add("1222", "林鳳營");
            App.cityList["9"].Add("1223", "隆田");
            App.cityList["9"].Add("1224", "拔林");
            App.cityList["9"].Add("1225", "善化");
            App.cityList["9"].Add("1226", "新市");
            App.cityList["9"].Add("1227", "永康");
            App.cityList["9"].Add("1239", "大橋");
            App.cityList["9"].Add("1228", "臺南");
            App.cityList["9"].Add("1229", "保安");
            App.cityList["9"].Add("1230", "中洲");
            App.cityList["10"] = new Dictionary<string, string>();
            App.cityList["10"].Add("1231", "大湖");
            App.cityList["10"].Add("1232", "路竹");
            App.cityList["10"].Add("1233", "岡山");
            App.cityList["10"].Add("1234", "橋頭");
            App.cityList["10"].Add("1235", "楠梓");
            App.cityList["10"].Add("1242", "新左營");
            App.cityList["10"].Add("1236", "左營");
            App.cityList["10"].Add("1238", "高雄");
            App.cityList["10"].Add("1402", "鳳山");
            App.cityList["10"].Add("1403", "後庄");
            App.cityList["10"].Add("1404", "九曲堂");
            App.cityList["11"] = new Dictionary<string, string>();
            App.cityList["11"].Add("1405", "六塊厝");
            App.cityList["11"].Add("1406", "屏東");
            App.cityList["11"].Add("1407", "歸來");
            App.cityList["11"].Add("1408", "麟洛");
            App.cityList["11"].Add("1409", "西勢");
            App.cityList["11"].Add("1410", "竹田");
            App.cityList["11"].Add("1411", "潮州");
            App.cityList["11"].Add("1412", "崁頂");
            App.cityList["11"].Add("1413", "南州");
            App.cityList["11"].Add("1414", "鎮安");
            App.cityList["11"].Add("1415", "林邊");
            App.cityList["11"].Add("1416", "佳冬");
            App.cityList["11"].Add("1417", "東海");
            App.cityList["11"].Add("1418", "枋寮");
            App.cityList["11"].Add("1502", "加祿");
            App.cityList["11"].Add("1503", "內獅");
            App.cityList["11"].Add("1504", "枋山");
            App.cityList["12"] = new Dictionary<string, string>();
            App.cityList["12"].Add("1507", "古莊");
            App.cityList["12"].Add("1508", "大武");
            App.cityList["12"].Add("1510", "瀧溪");
            App.cityList["12"].Add("1512", "金崙");
            App.cityList["12"].Add("1514", "太麻里");
            App.cityList["12"].Add("1516", "知本");
            App.cityList["12"].Add("1517", "康樂");
            App.cityList["12"].Add("1632", "台東");
            App.cityList["12"].Add("1631", "山里");
            App.cityList["12"].Add("1630", "鹿野");
            App.cityList["12"].Add("1629", "瑞源");
            App.cityList["12"].Add("1628", "瑞和");
            App.cityList["12"].Add("1627", "月美");
            App.cityList["12"].Add("1626", "關山");
            App.cityList["12"].Add("1625", "海端");
            App.cityList["12"].Add("1624", "池上");
            App.cityList["13"] = new Dictionary<string, string>();
            App.cityList["13"].Add("1623", "富里");
            App.cityList["13"].Add("1622", "東竹");
            App.cityList["13"].Add("1621", "東里");
            App.cityList["13"].Add("1619", "玉里");
            App.cityList["13"].Add("1617", "三民");
            App.cityList["13"].Add("1616", "瑞穗");
            App.cityList["13"].Add("1614", "富源");
            App.cityList["13"].Add("1613", "大富");
            App.cityList["13"].Add("1612", "光復");
            App.cityList["13"].Add("1611", "萬榮");
            App.cityList["13"].Add("1610", "鳳林");
            App.cityList["13"].Add("1609", "南平");
            App.cityList["13"].Add("1608", "溪口");
            App.cityList["13"].Add("1607", "豐田");
            App.cityList["13"].Add("1606", "壽豐");
            App.cityList["13"].Add("1605", "平和");
            App.cityList["13"].Add("1604", "志學");
            App.cityList["13"].Add("1602", "吉安");
            App.cityList["13"].Add("1715", "花蓮");
            App.cityList["13"].Add("1714", "北埔");
            App.cityList["13"].Add("1713", "景美");
            App.cityList["13"].Add("1712", "新城");
            App.cityList["13"].Add("1711", "崇德");
            App.cityList["13"].Add("1710", "和仁");
            App.cityList["13"].Add("1709", "和平");
            App.cityList["14"] = new Dictionary<string, string>();
            App.cityList["14"].Add("1708", "漢本");
            App.cityList["14"].Add("1706", "武塔");
            App.cityList["14"].Add("1705", "南澳");
            App.cityList["14"].Add("1704", "東澳");
            App.cityList["14"].Add("1703", "永樂");
            App.cityList["14"].Add("1827", "蘇澳");
            App.cityList["14"].Add("1826", "蘇澳新");
            App.cityList["14"].Add("1825", "新馬");
            App.cityList["14"].Add("1824", "冬山");
            App.cityList["14"].Add("1823", "羅東");
            App.cityList["14"].Add("1822", "中里");
            App.cityList["14"].Add("1821", "二結");
            App.cityList["14"].Add("1820", "宜蘭");
            App.cityList["14"].Add("1819", "四城");
            App.cityList["14"].Add("1818", "礁溪");
            App.cityList["14"].Add("1817", "頂埔");
            App.cityList["14"].Add("1816", "頭城");
            App.cityList["14"].Add("1815", "外澳");
            App.cityList["14"].Add("1814", "龜山");
            App.cityList["14"].Add("1813", "大溪");
            App.cityList["14"].Add("1812", "大里");
            App.cityList["14"].Add("1811", "石城");
            App.cityList["15"] = new Dictionary<string, string>();
            App.cityList["15"].Add("1908", "菁桐");
            App.cityList["15"].Add("1907", "平溪");
            App.cityList["15"].Add("1906", "嶺腳");
            App.cityList["15"].Add("1905", "望古");
            App.cityList["15"].Add("1904", "十分");
            App.cityList["15"].Add("1903", "大華");
            App.cityList["15"].Add("1806", "三貂嶺");
            App.cityList["16"] = new Dictionary<string, string>();
            App.cityList["16"].Add("1025", "新竹");
            App.cityList["16"].Add("2203", "竹中");
            App.cityList["16"].Add("2204", "上員");
            App.cityList["16"].Add("2211", "榮華");
            App.cityList["16"].Add("2205", "竹東");
            App.cityList["16"].Add("2206", "橫山");
            App.cityList["16"].Add("2207", "九讚頭");
            App.cityList["16"].Add("2208", "合興");
            App.cityList["16"].Add("2209", "富貴");
            App.cityList["16"].Add("2210", "內灣");
            App.cityList["17"] = new Dictionary<string, string>();
            App.cityList["17"].Add("1207", "二水");
            App.cityList["17"].Add("2702", "源泉");
            App.cityList["17"].Add("2703", "濁水");
            App.cityList["17"].Add("2704", "龍泉");
            App.cityList["17"].Add("2705", "集集");
            App.cityList["17"].Add("2706", "水里");
            App.cityList["17"].Add("2707", "車埕");
            App.cityList["18"] = new Dictionary<string, string>();
            // Area "18" has only two stations.
            App.cityList["18"].Add("5101", "長榮大學");
            App.cityList["18"].Add("5102", "沙崙");

            App.sdateList.Clear();
            // Indexed by Convert.ToInt32(DayOfWeek), and the enum runs from Sunday = 0 to Saturday
            // = 6, so the labels must stay in Sunday-first order.
            string[] weekDays = { "(日)", "(一)", "(二)", "(三)", "(四)", "(五)", "(六)" };
            int num_of_dates = 30;
            // _isTrial starts true, so if this method runs before CheckLicense has cleared it, the
            // list is cut to five days and, because of the load guard, stays that way for the
            // process.
            if (App._isTrial)
                num_of_dates = 5;
            for (int i = 0; i < num_of_dates; i++)
            {
                // i = 0 is today; with 30 days the last entry is 29 days ahead. Every entry is
                // computed from DateTime.Now at fill time and is never refreshed.
                DateTime day = DateTime.Now.AddDays(i);
                // The key subtracts 1911 from the year and appends "/MM/dd"; for a day in year
                // 2000 the key starts with "89/". The value uses the four-digit year, then the
                // weekday label. InvariantCulture keeps "/" as the literal separator whatever the
                // phone's culture, because "/" in a custom format is otherwise replaced by the
                // culture's date separator.
                App.sdateList[(day.Year - 1911).ToString() + day.ToString("/MM/dd", CultureInfo.InvariantCulture)] = day.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + weekDays[Convert.ToInt32(day.DayOfWeek)];
            }

            App.timetableList.Clear();
            // Whole hours keyed as four-digit "HHmm" strings; the last entry is "2359" rather than
            // a midnight value.
            App.timetableList["0000"] = "00:00";
            App.timetableList["0100"] = "01:00";
            App.timetableList["0200"] = "02:00";
            App.timetableList["0300"] = "03:00";
            App.timetableList["0400"] = "04:00";
            App.timetableList["0500"] = "05:00";
            App.timetableList["0600"] = "06:00";
            App.timetableList["0700"] = "07:00";
            App.timetableList["0800"] = "08:00";
            App.timetableList["0900"] = "09:00";
            App.timetableList["1000"] = "10:00";
            App.timetableList["1100"] = "11:00";
            App.timetableList["1200"] = "12:00";
            App.timetableList["1300"] = "13:00";
            App.timetableList["1400"] = "14:00";
            App.timetableList["1500"] = "15:00";
            App.timetableList["1600"] = "16:00";
            App.timetableList["1700"] = "17:00";
            App.timetableList["1800"] = "18:00";
            App.timetableList["1900"] = "19:00";
            App.timetableList["2000"] = "20:00";
            App.timetableList["2100"] = "21:00";
            App.timetableList["2200"] = "22:00";
            App.timetableList["2300"] = "23:00";
            App.timetableList["2359"] = "23:59";

            App.listPickerOptionsLoaded = true;

        }

        // ################# save/load user settings ####################
        public static IsolatedStorageSettings userSettings = IsolatedStorageSettings.ApplicationSettings;
        /// <summary>
        /// Set by loadSettings whether or not stored values were found.
        /// </summary>
        public static bool settingsLoaded = false;

        /// <summary>
        /// Reads the three stored dictionaries. The settings indexer throws KeyNotFoundException
        /// for a missing key, which is the usual case on first run; the catch then writes the
        /// current in-memory values so the keys exist next time.
        /// </summary>
        public static void loadSettings()
        {
            try
            {
                App.trainDict = App.userSettings["trainDict"] as Dictionary<string, TRATrain>;
                App.oneTrainDict = App.userSettings["oneTrainDict"] as Dictionary<string, OneTrain>;
                // If an earlier key was read and this one is missing, the earlier assignments stay
                // in place and the catch saves them together with the current value of this field.
                App.queryParameters = App.userSettings["queryParameters"] as Dictionary<string, KeyValuePair<string, string>>;
            }
            catch (Exception)
            {
                // Writes whatever the fields hold now: the empty defaults on first run, or the
                // partly loaded mix described above.
                App.saveSettings();
            }

            App.settingsLoaded = true;
        }

        /// <summary>
        /// Each setSetting call saves on its own, so one saveSettings writes isolated storage three
        /// times.
        /// </summary>
        public static void saveSettings()
        {
            App.setSetting("trainDict", App.trainDict);
            App.setSetting("oneTrainDict", App.oneTrainDict);
            App.setSetting("queryParameters", App.queryParameters);
        }

        /// <summary>
        /// Contains is checked because IsolatedStorageSettings.Add throws ArgumentException when
        /// the key already exists.
        /// </summary>
        private static void setSetting(string key, object value)
        {
            if (App.userSettings.Contains(key))
            {
                App.userSettings[key] = value;
            }
            else
            {
                App.userSettings.Add(key, value);
            }
            // Save commits to isolated storage immediately rather than waiting for the app to
            // close.
            App.userSettings.Save();
        }

        // ####### splash #####
        public static Popup mySplash = new Popup();
        /// <summary>
        /// Read and written only inside the dispatcher callback, so SplashPopup is built on the UI
        /// thread, on the first showSplash call.
        /// </summary>
        public static bool mySplashInited = false;

        public static void showSplash(bool show)
        {
            // Building the splash (once), opening and closing are queued on the UI thread, so this
            // can be called from background callbacks. The popup changes after the call returns,
            // not during it.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (!App.mySplashInited)
                {
                    App.mySplash.Child = new SplashPopup();
                    App.mySplashInited = true;
                }
                // There is no open count: a single showSplash(false) closes the popup however many
                // callers asked to show it.
                if (show)
                {
                    App.mySplash.IsOpen = true;
                }
                else {
                    App.mySplash.IsOpen = false;
                }
            });
        }

        // ####### loading #####
        public static Popup loadingPopup = new Popup();
        /// <summary>
        /// Lazy-creation flag for loadingPopup; the same scheme as mySplashInited.
        /// </summary>
        public static bool loadingInited = false;
        
        /// <summary>
        /// Works like showSplash, but with loadingPopup and LoadingPopup. One shared popup serves
        /// all callers, and the open or close runs after this method returns.
        /// </summary>
        public static void showLoading(bool show)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (!App.loadingInited)
                {
                    App.loadingPopup.Child = new LoadingPopup();
                    App.loadingInited = true;
                }
                if (show)
                {
                    App.loadingPopup.IsOpen = true;
                }
                else
                {
                    App.loadingPopup.IsOpen = false;
                }
            });
        }

        // ####### check license #####
        public static License license = new License();
        /// <summary>
        /// Defaults to true, so code that reads it before the Launching handler runs treats the app
        /// as a trial.
        /// </summary>
        public static bool _isTrial = true;

        /// <summary>
        /// Called from Application_Launching. Sets _isTrial from license.IsTrial() and records the
        /// result in versionStr, which getVersion shows.
        /// </summary>
        private void CheckLicense()
        {
            // Exit is called on a newly created XNA Game only when the device reports itself as
            // the emulator.
            if (Microsoft.Devices.Environment.DeviceType == Microsoft.Devices.DeviceType.Emulator)
            {
                Game game = new Game();
                game.Exit();
            }

            App._isTrial = App.license.IsTrial();
            if (App._isTrial == true)
            {
                App.versionStr = "t";
            }
            else
            {
                App.versionStr = "p";
            }
        }

        /// <summary>
        /// One task instance is created with the class and reused by every showMarketPlace call.
        /// </summary>
        private static Microsoft.Phone.Tasks.MarketplaceDetailTask _marketPlaceDetailTask = new MarketplaceDetailTask();
        /// <summary>
        /// With show_dialog true, the user is asked first with OK and Cancel, and only OK opens the
        /// marketplace page; with false it opens directly.
        /// </summary>
        public static void showMarketPlace(bool show_dialog)
        {
            if (show_dialog)
            {
                string messageBoxText = "完整版可以解除所有功能限制，前往購買完整版？";
                
                // MessageBox.Show blocks until the user answers, so the caller waits here.
                if (MessageBox.Show(messageBoxText, "感謝您使用試用版", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    App._marketPlaceDetailTask.Show();
                }
            }
            else
            {
                App._marketPlaceDetailTask.Show();
            }
        }

        /// <summary>
        /// Makes InitializePhoneApplication a no-op after its first run.
        /// </summary>
        private bool phoneApplicationInitialized = false;

        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// Order matters here: the exception handler is attached before InitializeComponent so
        /// errors raised while the XAML loads reach it, and the root frame is created afterwards.
        /// </summary>
        public App()
        {
            UnhandledException += Application_UnhandledException;

            InitializeComponent();

            InitializePhoneApplication();

            // Debug-only settings: the frame-rate counter is shown and idle detection is turned
            // off so the screen does not lock while a debugger is attached.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Application.Current.Host.Settings.EnableFrameRateCounter = true;
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }

        /// <summary>
        /// Only the Launching path checks the licence; Activated does nothing, so on resume the
        /// process keeps whatever _isTrial and versionStr already hold.
        /// </summary>
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            CheckLicense();
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }

        /// <summary>
        /// Only breaks into an attached debugger; the failure is not marked handled here.
        /// </summary>
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }
        }

        /// <summary>
        /// e.Handled is never set, so the exception remains unhandled after the debugger break.
        /// </summary>
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }
        }

        /// <summary>
        /// Creates the TransitionFrame but does not show it; CompleteInitializePhoneApplication
        /// makes it the root visual once the first navigation has finished.
        /// </summary>
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            RootFrame = new TransitionFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            // Routes navigation failures to the debugger break above.
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        /// <summary>
        /// Runs on the first Navigated event only, because it detaches itself at the end; the check
        /// avoids reassigning RootVisual if it is already the frame.
        /// </summary>
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }
        
    }



    /// <summary>
    /// Binding converter that shows an element only when the bound value is a non-empty string.
    /// </summary>
    public class StringToVisibilityConverter : IValueConverter

    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)

        {

            // null is not String, so null gives Collapsed, as do "" and any non-string value such
            // as a number; "abc" gives Visible.
            return value is String && ((string)value) != "" ? Visibility.Visible : Visibility.Collapsed;

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)

        {

            // Returns an empty string whatever the visibility, so a two-way binding would write ""
            // back to the source.
            return "";

        }

    }


}
