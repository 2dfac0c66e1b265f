/*
 * Holds one communications log entry as text plus display colour and font weight strings, with no
 * change notification.
 */
namespace Manager.ViewModels
{
    public class CommsLog
    {
        private string _text;
        private string _colour;
        /// <summary>
        /// Only the weight has a default, "Normal"; Text and Colour start null.
        /// </summary>
        private string _weight = "Normal";
        public string Text
        {
            get { return _text; }
            set { _text = value; } 
        }
        public string Colour
        {
            get { return _colour; }
            set { _colour = value; }
        }

        public string FontWeight
        {
            get { return _weight; }
            set { _weight = value; }
        }

    }
    
}
