using OxyPlot;
using System.Collections.Generic;

namespace Manager.ViewModels
{
    /// <summary>
    /// Holds the data and display options for one plotted series. Axis limits, min, max and UoM
    /// have fields or properties here, but no logic in this class uses them.
    /// </summary>
    internal class ChartSeries
    {
        private string _key;
        private string _title;
        private string _uom;
        private int _y_axis_upper;
        private int _y_axis_lower;
        private int _min;
        private int _max;
        private bool _visible;
        private List<double> _points;
        private List<double> _datetimes;
        private string _tracker;
        private OxyColor _color;

        public string Key { get { return _key; } set { _key = value; } }

        public string Title { get {  return _title; } set {  _title = value; } }

        public string UoM { get {  return _uom; } set {  _uom = value; } }

        public bool Visible { get {  return _visible; } set { _visible = value; } }

        /// <summary>
        /// The class creates no list, so Points and Datetimes stay null until a caller assigns
        /// them.
        /// </summary>
        public List<double> Points { get { return _points; } set { _points = value; } }

        public List<double> Datetimes { get { return _datetimes; } set { _datetimes = value; } }

        public OxyColor Color { get {  return _color; } set {  _color = value; } }

        public string Tracker { get {  return _tracker; } set {  _tracker = value; } }
    }
}
