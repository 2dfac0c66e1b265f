/*
 * Three plain data holders for plotted series, each pairing a Key and display Title with point
 * data. ADCSeries keeps two double lists and an index list, HistoSeries a fixed-size array with an
 * index list, and ChartSeries a value list with a separate list of times stored as doubles.
 * ADCSeries and ChartSeries also carry a units string, a visibility flag, an OxyPlot colour and a
 * Tracker string. None of them validates input or raises change notifications; callers set the
 * properties and read them back.
 */
using OxyPlot;
using System.Collections.Generic;

namespace Manager.ViewModels
{
    /// <summary>
    /// Each list property hands out and stores the same list instance without copying, so code that
    /// adds to P_Points, Q_Points or Indexes after assigning them changes this series in place.
    /// </summary>
    class ADCSeries
    {
        private string _key;
        private string _title;
        private string _uom;
        private int _y_axis_upper;
        private int _y_axis_lower;
        private int _min;
        private int _max;
        private bool _visible;

        private List<double> _p_points;
        private List<double> _q_points;
        private List<int> _index;
        private string _tracker;

        /// <summary>
        /// OxyColor is a struct, so Color is copied on each get and set, unlike the reference-typed
        /// lists.
        /// </summary>
        private OxyColor _color;

        public string Key
        {
            get { 
                return _key; 
            }
            set { 
                _key = value; 
            }
        }

        public string Title
        {
            get {
                return _title;
            }
            set {
                _title = value;
            }
        }

        public string UoM
        {
            get { 
                return _uom; 
            }
            set { 
                _uom = value; 
            }
        }

        public bool Visible
        {
            get { 
                return _visible; 
            }
            set { 
                _visible = value;
            }
        }

        public List<double> P_Points
        {
            get {
                return _p_points;
            }
            set {
                _p_points = value;
            }
        }

        public List<double> Q_Points
        {
            get {
                return _q_points;
            }
            set {
                _q_points = value;
            }
        }

        public List<int> Indexes
        {
            get {
                return _index;
            }
            set {
                _index = value;
            }
        }

        public OxyColor Color
        {
            get {
                return _color;
            }
            set {
                _color = value; 
            }
        }

        public string Tracker
        {
            get { 
                return _tracker; 
            }
            set {
                _tracker = value; 
            }
        }
    }


    /// <summary>
    /// Points is an array, so its length is fixed once assigned; more data means assigning a new
    /// array, whereas Indexes can grow in place.
    /// </summary>
    class HistoSeries
    {
        private string _key;
        private string _title;
        private double[] _points;
        private List<int> _index;
        
        public string Key
        {
            get {
                return _key;
            }
            set {
                _key = value;
            }
        }

        public string Title
        {
            get {
                return _title;
            }
            set {
                _title = value;
            }
        }

        public double[] Points
        {
            get {
                return _points;
            }
            set {
                _points = value;
            }
        }

        public List<int> Indexes
        {
            get {
                return _index;
            }
            set {
                _index = value;
            }
        }

        
    }

    /// <summary>
    /// Datetimes stores times as plain doubles, not DateTime values, and nothing in the class
    /// checks that its count matches Points.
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
        /// <summary>
        /// _visible defaults to false, so a new series reports Visible as false until it is set.
        /// </summary>
        private bool _visible;
        private List<double> _points;
        private List<double> _datetimes;
        private string _tracker;
        private OxyColor _color;

        public string Key { get { return _key; } set { _key = value; } }

        public string Title { get {  return _title; } set {  _title = value; } }

        public string UoM { get {  return _uom; } set {  _uom = value; } }

        public bool Visible { get {  return _visible; } set { _visible = value; } }

        public List<double> Points { get { return _points; } set { _points = value; } }

        public List<double> Datetimes { get { return _datetimes; } set { _datetimes = value; } }

        public OxyColor Color { get {  return _color; } set {  _color = value; } }

        public string Tracker { get {  return _tracker; } set {  _tracker = value; } }
    }
}
