/*
 * Declares one service interface per entity, each extending the generic base contract; several add
 * aggregate queries, such as device online counts, per-value counts returned as dictionaries,
 * inlet and outlet measurement point lists and a replace-all asset import.
 */
using ZALRIRO.System.Model;
using ZALRIRO.System.Model.DeviceDto;

namespace ZALRIRO.System.Interfaces
{
    public interface IDeviceService : IBaseService<Device>
    {
        /// <summary>
        /// 在线、离线设备数量
        /// </summary>
        DeviceOnlineCountDto QueryDeviceOnlineCount();

        /// <summary>
        /// 各设备类型的在线数量与总数
        /// </summary>
        List<DeviceTypeCountDto> GetDeviceOnlineDeviceTypeCount();
    }

    public interface IDeviceWarningService : IBaseService<DeviceWarning>
    {
        /// <summary>
        /// 各设备的告警数量
        /// </summary>
        Dictionary<string, int> QueryDeviceOnlineCount();
    }

    public interface IMeasurementPointService : IBaseService<MeasurementPoint>
    {
        /// <summary>
        /// 进水仪表间测点
        /// </summary>
        List<MeasurementPoint> GetInletList();

        /// <summary>
        /// 出水仪表间测点
        /// </summary>
        List<MeasurementPoint> GetOutletList();
    }

    public interface IMeasurementHistoryService : IBaseService<MeasurementHistory>
    {
    }

    public interface IEnergyConsumptionService : IBaseService<EnergyConsumption>
    {
    }

    public interface IAssetsService : IBaseService<Assets>
    {
        /// <summary>
        /// 清空资产表后导入表格文本，返回入库条数
        /// </summary>
        int UpdateAssetsRecord(string sheetData);

        /// <summary>
        /// Asset counts keyed by Major and by Criticallity text, computed the same way as the
        /// warning counts.
        /// </summary>
        Dictionary<string, int> QueryAssetsGroupByMajor();

        Dictionary<string, int> QueryAssetsGroupByCriticallity();
    }

    public interface ISysTasksQzService : IBaseService<SysTasksQz>
    {
    }
}
