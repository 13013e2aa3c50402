/*
 * Concrete entity services: each hands the injected client to BaseService and may add queries
 * built on its helpers. Device and asset statistics load whole tables and aggregate in memory,
 * measurement points are split by workshop text, and the asset import replaces the whole table
 * with rows parsed from delimited spreadsheet text.
 */
using SqlSugar;
using ZALRIRO.System.Interfaces;
using ZALRIRO.System.Model;
using ZALRIRO.System.Model.DeviceDto;

namespace ZALRIRO.System.Services
{
    public class DeviceService : BaseService<Device>, IDeviceService
    {
        public DeviceService(ISqlSugarClient db) : base(db) { }

        public DeviceOnlineCountDto QueryDeviceOnlineCount()
        {
            var devices = GetAll();
            // Two counts over one list: 5 devices with 3 flagged online give Online 3 and Offline
            // 2, so the two always add up to the row count.
            return new DeviceOnlineCountDto { Online = devices.Count(o => o.IsOnline), Offline = devices.Count(o => !o.IsOnline) };
        }

        /// <summary>
        /// One entry per distinct DeviceType, in order of first appearance in the loaded rows.
        /// </summary>
        public List<DeviceTypeCountDto> GetDeviceOnlineDeviceTypeCount() =>
            GetAll().GroupBy(o => o.DeviceType)
                .Select(g => new DeviceTypeCountDto { DeviceType = g.Key, Online = g.Count(o => o.IsOnline), Total = g.Count() })
                .ToList();
    }

    public class DeviceWarningService : BaseService<DeviceWarning>, IDeviceWarningService
    {
        public DeviceWarningService(ISqlSugarClient db) : base(db) { }

        public Dictionary<string, int> QueryDeviceOnlineCount() => CountBy(o => o.DeviceName);
    }

    public class MeasurementPointService : BaseService<MeasurementPoint>, IMeasurementPointService
    {
        public MeasurementPointService(ISqlSugarClient db) : base(db) { }

        /// <summary>
        /// Exact match on Workshop; points of any other workshop are in neither this list nor the
        /// outlet list.
        /// </summary>
        public List<MeasurementPoint> GetInletList() => GetWhere(o => o.Workshop == "进水仪表间");

        public List<MeasurementPoint> GetOutletList() => GetWhere(o => o.Workshop == "出水仪表间");
    }

    public class MeasurementHistoryService : BaseService<MeasurementHistory>, IMeasurementHistoryService
    {
        public MeasurementHistoryService(ISqlSugarClient db) : base(db) { }
    }

    public class EnergyConsumptionService : BaseService<EnergyConsumption>, IEnergyConsumptionService
    {
        public EnergyConsumptionService(ISqlSugarClient db) : base(db) { }
    }

    public class SysTasksQzService : BaseService<SysTasksQz>, ISysTasksQzService
    {
        public SysTasksQzService(ISqlSugarClient db) : base(db) { }
    }

    public class AssetsService : BaseService<Assets>, IAssetsService
    {
        public AssetsService(ISqlSugarClient db) : base(db) { }

        /// <summary>
        /// 表格文本每行以***line***结尾，每格以***section***结尾；首行为表头，列依次为设备编码、设备名称、专业、关键性
        /// </summary>
        public int UpdateAssetsRecord(string sheetData)
        {
            // RemoveEmptyEntries drops empty pieces such as the one after the last ***line***,
            // then Skip(1) drops the header. Missing cells become null via ElementAtOrDefault; a
            // row "A***section***" splits to ["A", ""], giving DeviceCode A and an empty
            // DeviceName.
            var rows = sheetData.Split("***line***", StringSplitOptions.RemoveEmptyEntries).Skip(1)
                .Select(line => line.Split("***section***"))
                .Select(cells => new Assets { DeviceCode = cells[0], DeviceName = cells.ElementAtOrDefault(1), Major = cells.ElementAtOrDefault(2), Criticallity = cells.ElementAtOrDefault(3) })
                .ToList();
            // Parsing has finished by now, so a null sheetData throws before any row is deleted;
            // the return counts only inserted rows.
            Db.Deleteable<Assets>().ExecuteCommand();
            return Db.Insertable(rows).ExecuteCommand();
        }

        public Dictionary<string, int> QueryAssetsGroupByMajor() => CountBy(o => o.Major);

        public Dictionary<string, int> QueryAssetsGroupByCriticallity() => CountBy(o => o.Criticallity);
    }
}
