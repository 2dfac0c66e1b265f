/*
 * Simple model types: three serial port option classes that each wrap one string, a port with a
 * numeric Id and a text Name, an error log entry with display colour, font weight and text fields,
 * and an array slicing extension. The classes hold values only and raise no change notifications.
 */
using System;

namespace Manager.Models
{
    public class ComPortOpt_BaudRate
    {
        private string _baud;
        public string Baud
        {
            get => _baud;
            set => _baud = value;
        }
    }

    public class ComPortOpt_StopBits
    {
        private string _stop_bits;
        public string StopBits
        {
            get => _stop_bits;
            set => _stop_bits = value;
        }
    }

    public class ComPortOpt_Parity
    {
        private string _parity;
        public string Parity
        {
            get => _parity;
            set => _parity = value;
        }
    }

    /// <summary>
    /// Name holds the port name as text, such as "COM3", alongside a numeric Id.
    /// </summary>
    public class ComPort
    {
        private int _id;
        private string _name;
        public int Id
        {
            get => _id;
            set => _id = value;
        }
        public string Name
        {
            get => _name;
            set => _name = value;
        }
    }

    public class ErrorLog
    {
        private string _colour;
        /// <summary>
        /// Starts at "Normal", so an entry is shown in normal weight unless a caller sets
        /// FontWeight.
        /// </summary>
        private string _weight = "Normal";
        private string _source;
        private string _object;
        private string _error;

        public string Colour
        {
            get => _colour;
            set => _colour = value;
        }

        public string FontWeight
        {
            get => _weight;
            set => _weight = value;
        }

        public string Source
        {
            get => _source;
            set => _source = value;
        }

        public string Object
        {
            get => _object;
            set => _object = value;
        }

        public string Error
        {
            get => _error;
            set => _error = value;
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// Copies length elements from offset into a new array, e.g. {1,2,3,4,5}.SubArray(1, 3,
        /// true) gives {4,3,2}; a range past the end makes Array.Copy throw instead of padding.
        /// </summary>
        public static T[] SubArray<T>(this T[] array, int offset, int length, bool reverse = false)
        {
            T[] result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            // Reversal runs on the copy, so the source array keeps its order.
            if (reverse) Array.Reverse(result);
            return result;
        }
    }
}
