/*
 * Plain data classes that the train pages bind to. TRATrain describes one train from a search
 * result, OneTrain holds one train's list of stops, and TimeTable is a single row of that list.
 * Some getters produce display strings, such as a colour derived from the train type.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace TRA
{
    public class TRATrain
    {
        public String trid { get; set; }
        public String depart { get; set; }
        public String arrive { get; set; }
        public String type { get; set; }
        /// <summary>
        /// Colours are #AARRGGBB strings. The three known types get colours with alpha D0, which is
        /// mostly opaque. Any other type, including null, gets fully transparent white.
        /// </summary>
        public String typeColor { get { 
            switch(type)
            {
                case "自強": return "#D0EFD40B";
                case "莒光": return "#D0D0641C";
                case "區間車": return "#D02D5E9B";
            }
            return "#00ffffff";
            } 
        }
        public String train_path { get; set; }
        public String SorM { get; set; }
        public String note { get; set; }
        public String noteStr { get { return "備註：" + note; } }
        public String url { get; set; }
        public String background { get; set; }
        public TRATrain() { }


    }
    public class OneTrain
    {
        public OneTrain()
        {
            // The list is created here so that callers can add rows right away.
            timetables = new List<TimeTable>();
        }
        public List<TimeTable> timetables { get; set; }
    }

    public class TimeTable {
        public String name { get; set; }
        String _atime { get; set; }
        /// <summary>
        /// An empty time shows as "-". A null time is returned unchanged.
        /// </summary>
        public String atime { get { if (_atime!="") return _atime; return "-"; } set { _atime = value; } }
        public String background { get; set; }
    }
}
