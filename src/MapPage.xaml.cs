/*
 * Shows a single station on a map. The station name arrives as the "station" query parameter, and
 * once the page loads it is looked up in an XML file bundled with the app. OnNavigatedTo runs
 * before the Loaded handler, so the shared station field is already set when the lookup happens.
 * If no element matches, the title still shows, but this code never moves the pushpin, shows its
 * layer or recenters the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Xml.Linq;
using System.Device.Location;
using Microsoft.Phone.Controls.Maps;

namespace TRA
{
    public partial class MapPage : PhoneApplicationPage
    {
        string station = "";
        public MapPage()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MapPage_Loaded);
        }

        void MapPage_Loaded(object sender, RoutedEventArgs e)
        {
            // With no station parameter the field stays "", so the title is just "車站".
            titleText.Text = station + "車站";
            
            // A pack-style relative URI pointing at a resource compiled into the TRA assembly.
            var res = "/TRA;component/tra_stations.xml";
            var resourceInfo = Application.GetResourceStream(new Uri(res, UriKind.Relative));

            XElement stElm;
            using (System.IO.Stream stream = resourceInfo.Stream)
            {
                stElm = XElement.Load(stream);
            }
            // Matches on exact, case-sensitive equality of the name attribute.
            var select = from el in stElm.Elements("station")
                            where el.Attribute("name").Value == station
                            select el;
            foreach (var st in select)
            {
                
                if (st.Attribute("name").Value == station)
                {
                    // Parsing with the invariant culture means a value such as "25.04" reads as a
                    // decimal number even when the phone's locale uses a comma as the decimal
                    // separator.
                    double lat = Convert.ToDouble(st.Attribute("lat").Value, System.Globalization.CultureInfo.InvariantCulture);
                    double lon = Convert.ToDouble(st.Attribute("lon").Value, System.Globalization.CultureInfo.InvariantCulture);
                    GeoCoordinate coord = new GeoCoordinate(lat, lon);
                    pushpin.SetValue(MapLayer.PositionProperty, coord);
                    pushpinLayer.Visibility = System.Windows.Visibility.Visible;
                    map.Center = coord;
                    // Only the first matching station is used.
                    break;
                }
                
            }
            
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            IDictionary<String, String> parameters = this.NavigationContext.QueryString;
            if (parameters.ContainsKey("station"))
            {
                station = parameters["station"];
            }
            base.OnNavigatedTo(e);
        }
    }
}
