// Stand-in for the timetable web service: answers the app's two queries (format=qml) from the
// timetable file beside it, on http://127.0.0.1:PORT/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace Service
{
    public static class Timetable
    {
        class Train
        {
            public string[] fields;
            public string[][] stops;
        }

        static List<Train> trains = new StreamReader(typeof(Timetable).Assembly.GetManifestResourceStream("timetable.txt")).ReadToEnd()
            .Split('\n').Where(l => l.Trim() != "" && !l.StartsWith("#"))
            .Select(l => l.Trim().Split('|')).Select(f => new Train { fields = f, stops = f[5].Split(',').Select(s => s.Split(' ')).ToArray() }).ToList();

        public static void Main(string[] args)
        {
            start(args.Length > 0 ? int.Parse(args[0]) : 8080);
            Console.WriteLine("timetable service on http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8080") + "/tra/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener start(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c = listener.GetContext();
                    Console.WriteLine(c.Request.Url);
                    try
                    {
                        byte[] reply = Encoding.UTF8.GetBytes(answer(c.Request.Url).ToString());
                        c.Response.ContentType = "text/xml; charset=utf-8";
                        c.Response.OutputStream.Write(reply, 0, reply.Length);
                    }
                    catch (Exception)
                    {
                        c.Response.StatusCode = 404;
                    }
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// query_one_train/?trid=T&amp;date=D: the train's stops. Otherwise the trains that stop at
        /// SBeginStation and later at SEndStation, leaving within STime=HHmm|HHmm, by departure.
        /// </summary>
        static XElement answer(Uri url)
        {
            var q = HttpUtility.ParseQueryString(url.Query);
            if (url.AbsolutePath.EndsWith("/query_one_train/"))
            {
                Train train = trains.Single(t => t.fields[0] == q["trid"]);
                return new XElement("TRA", train.stops.Select((s, i) =>
                    new XElement("train", new XAttribute("name", s[1]), new XAttribute("atime", i == 0 ? "" : s[2]))));
            }
            string[] hours = q["STime"].Split('|');
            var found = trains
                .Select(t => new { t, from = Array.FindIndex(t.stops, s => s[0] == q["SBeginStation"]), to = Array.FindIndex(t.stops, s => s[0] == q["SEndStation"]) })
                .Where(x => x.from >= 0 && x.to > x.from)
                .Select(x => new { x.t.fields, depart = x.t.stops[x.from][2], arrive = x.t.stops[x.to][2] })
                .Where(x => string.Compare(x.depart.Replace(":", ""), hours[0]) >= 0 && string.Compare(x.depart.Replace(":", ""), hours[1]) <= 0)
                .OrderBy(x => x.depart).ToList();
            return new XElement("TRA", new XAttribute("dcount", found.Count), found.Select(x => new XElement("train",
                new XAttribute("trid", x.fields[0]), new XAttribute("depart", x.depart), new XAttribute("arrive", x.arrive),
                new XAttribute("type", x.fields[1]), new XAttribute("train_path", x.fields[2]), new XAttribute("SorM", x.fields[3]),
                new XAttribute("note", x.fields[4]), new XAttribute("url", "trid=" + x.fields[0] + "&date=" + q["SDateTime"]))));
        }
    }
}
