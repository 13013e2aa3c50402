/*
 * Entity classes mapped by SqlSugar, one table per class; each has an auto-increment integer Id
 * marked as primary key and identity, which inserts leave out and updates and key lookups match
 * on.
 */
using SqlSugar;

namespace ZALRIRO.System.Model
{
    /// <summary>
    /// 设备
    /// </summary>
    public class Device
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Id { get; set; }

        public string Workshop { get; set; }

        public string DeviceName { get; set; }

        /// <summary>
        /// Grouping key for the per-type device statistics; devices with a null type form one group
        /// whose key is null.
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// Sole input of the online and offline counts: a device is counted online exactly when
        /// this is true.
        /// </summary>
        public bool IsOnline { get; set; }

        public DateTime? LastOnlineTime { get; set; }

        /// <summary>连续在线时长(小时)</summary>
        public double ContinuityOnlineDuration { get; set; }

        /// <summary>累计在线时长(小时)</summary>
        public double TotalOnlineDuration { get; set; }
    }

    /// <summary>
    /// 设备告警
    /// </summary>
    public class DeviceWarning
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Id { get; set; }

        public string DeviceName { get; set; }

        public string Content { get; set; }

        public DateTime RecordTime { get; set; }
    }

    /// <summary>
    /// 测点实时数据
    /// </summary>
    public class MeasurementPoint
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Id { get; set; }

        /// <summary>
        /// MeasurementPointService picks inlet and outlet points by exact equality of this text
        /// with the two workshop names it holds.
        /// </summary>
        public string Workshop { get; set; }

        public string DeviceName { get; set; }

        public string PointName { get; set; }

        public string MonitType { get; set; }

        public string DataType { get; set; }

        /// <summary>
        /// Kept as text, while MeasurementHistory stores its value as a float.
        /// </summary>
        public string CurValue { get; set; }

        public DateTime UpdateTime { get; set; }
    }

    /// <summary>
    /// 测点历史数据
    /// </summary>
    public class MeasurementHistory
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Id { get; set; }

        public string Workshop { get; set; }

        public string DeviceName { get; set; }

        public string PointName { get; set; }

        public string MonitType { get; set; }

        public float DeviceValue { get; set; }

        /// <summary>记录日期 yyyy-MM-dd</summary>
        public string RecordDate { get; set; }

        public DateTime RecordTime { get; set; }
    }

    /// <summary>
    /// 能耗药耗实时数据
    /// </summary>
    public class EnergyConsumption
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Id { get; set; }

        public string ConsumptionType { get; set; }

        public string DeviceName { get; set; }

        public string PointName { get; set; }

        public string CurValue { get; set; }

        public DateTime UpdateTime { get; set; }
    }

    /// <summary>
    /// 资产
    /// </summary>
    public class Assets
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Id { get; set; }

        /// <summary>
        /// Filled from the first cell of each imported spreadsheet row; the following three
        /// properties may stay null when a row has fewer cells.
        /// </summary>
        public string DeviceCode { get; set; }

        public string DeviceName { get; set; }

        /// <summary>专业</summary>
        public string Major { get; set; }

        /// <summary>关键性</summary>
        public string Criticallity { get; set; }
    }

    /// <summary>
    /// 计划任务
    /// </summary>
    public class SysTasksQz
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Id { get; set; }

        /// <summary>
        /// Shown in the success and failure messages the scheduler returns.
        /// </summary>
        public string Name { get; set; }

        /// <summary>cron表达式</summary>
        public string Cron { get; set; }

        /// <summary>任务类全名</summary>
        public string ClassName { get; set; }

        public bool IsStart { get; set; }
    }
}
