/*
 * Result shapes for device statistics: online and offline totals, and for each device type its
 * online count and total.
 */
namespace ZALRIRO.System.Model.DeviceDto
{
    /// <summary>
    /// 设备在线统计
    /// </summary>
    public class DeviceOnlineCountDto
    {
        public int Online { get; set; }

        public int Offline { get; set; }
    }

    /// <summary>
    /// 设备类型在线统计
    /// </summary>
    public class DeviceTypeCountDto
    {
        public string DeviceType { get; set; }

        public int Online { get; set; }

        public int Total { get; set; }
    }
}
