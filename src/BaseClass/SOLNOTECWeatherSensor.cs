/*
 * Holds one weather sensor's readings as plain mutable properties, and ToString gives a one-line
 * summary for logs.
 */
namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECWeatherSensor
	{
		private string sensorId = string.Empty;
		private string sensorName = string.Empty;
		private SOLNOTECWeatherSensorKind sensorKind;
		private bool present;
		/// <summary>
		/// Humidity starts at -1 rather than 0, so a sensor that has never had its humidity set can
		/// be told apart from a reading of zero.
		/// </summary>
		private long humidityValue = -1;
		private double temperatureValue;
		private double sensorValue;
		private bool wet;
		public string id { get => sensorId; set => sensorId = value; }
		public string name { get => sensorName; set => sensorName = value; }
		public SOLNOTECWeatherSensorKind kind { get => sensorKind; set => sensorKind = value; }
		public bool isPresent { get => present; set => present = value; }
		public double temperature { get => temperatureValue; set => temperatureValue = value; }
		public long humidity { get => humidityValue; set => humidityValue = value; }
		public double value { get => sensorValue; set => sensorValue = value; }
		public bool isWet { get => wet; set => wet = value; }
		public override string ToString()
		{
			// A "*" after the kind marks a sensor that is not present; present sensors get nothing
			// in that place.
			return string.Format("{0}[{1}] {2}{3} temp={4} humidity={5} value={6} wet={7}", id, name, kind, isPresent ? string.Empty : "*", temperature, humidity, value, isWet);
		}
	}
}
