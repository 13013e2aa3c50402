/*
 * Carries one device's value for a monitoring type on a given date, as a float.
 */
namespace ZALRIRO.System.Model.MeasurementDto
{
    /// <summary>
    /// 进出水累计流量
    /// </summary>
    public class IOW
    {
        public string DeviceName { get; set; }

        public string MonitType { get; set; }

        public DateTime ValueDate { get; set; }

        public float Value { get; set; }
    }
}
