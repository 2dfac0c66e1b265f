/*
 * One set of readings for temperature, velocity, signal quality and supply voltage, each kept as
 * unit text, format text and a float value. Auto properties only, with no checks or logic.
 */
namespace Manager.Models
{
    public class Measurements
    {
        public string TemperatureUnit { get; set; }
        public string VelocityUnit { get; set; }
        public string SignalQualityUnit { get; set; }
        public string SupplyVoltageUnit { get; set; }
        public string TemperatureFormat { get; set; }
        public string VelocityFormat { get; set; }
        public string SignalQualityFormat { get; set; }
        public string SupplyVoltageFormat { get; set; }
        public float TemperatureValue { get; set; }
        public float VelocityValue { get; set; }
        public float SignalQualityValue { get; set; }
        public float SupplyVoltageValue { get; set; }
    }
}
