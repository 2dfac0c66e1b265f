/*
 * One display row of log text with its colour and font weight; the weight defaults to "Normal"
 * while text and colour start null.
 */
namespace Manager.ViewModels
{
    public class FWUpdateLog
    {
        public string Text
        {
            get => _text;
            set => _text = value;
        }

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

        private string _text;
        private string _colour;
        private string _weight = "Normal";
    }
}
