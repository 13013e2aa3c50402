/*
 * Serves plant readings over HTTP. GET actions return current values for instruments and chemical
 * dosing, today's history for one point, or one value per date for a week or a month. One POST
 * action returns paged energy records. Current values come from the measurement point service or
 * the energy consumption service, filtered by workshop, device name, consumption type or data type
 * text. History comes from the measurement history service, filtered by a date string or a list of
 * date strings. Each action builds its query, logs a message and passes the result to toResponse
 * from BaseController.
 */
using ZALRIRO.System.Hostd.Extensions;
using ZALRIRO.System.Interfaces;
using ZALRIRO.System.Model;
using Microsoft.AspNetCore.Mvc;

namespace ZALRIRO.System.Hostd.Controllers;

/// <summary>
/// The [controller] token becomes the class name without the Controller suffix, so for example
/// GetPAC is served at api/EnergyConsumption/GetPAC.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class EnergyConsumptionController : BaseController
{
    private readonly ILogger<EnergyConsumptionController> _logger;
    private readonly TokenManager _tokenManager;
    private readonly IDeviceService _deviceService;
    private readonly IMeasurementPointService _measurementPointService;
    private readonly IMeasurementHistoryService _measurementHistoryService;
    private readonly IDeviceWarningService _deviceWarningService;
    private readonly IEnergyConsumptionService _energyConsumptionService;
    private readonly IUnitOfWork _unitOfWork;

    /// <summary>
    /// Stores each injected dependency in its matching readonly field. The actions below query only
    /// the measurement point, measurement history and energy consumption services.
    /// </summary>
    public EnergyConsumptionController(ILogger<EnergyConsumptionController> logger, TokenManager tokenManager,
        IDeviceService deviceService, IMeasurementPointService measurementPointService,
        IMeasurementHistoryService measurementHistoryService, 
        IDeviceWarningService deviceWarningService, IEnergyConsumptionService energyConsumptionService, IUnitOfWork unitOfWork)
    {
        this._logger = logger;
        this._tokenManager = tokenManager;
        _deviceService = deviceService;
        _deviceWarningService = deviceWarningService;
        _measurementPointService = measurementPointService;
        _measurementHistoryService = measurementHistoryService;
        _energyConsumptionService = energyConsumptionService;
        _unitOfWork = unitOfWork;
    }
    /// <summary>
    /// 获取回流水流量仪实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetReturnWater")]
    [HttpGet]
    public IActionResult GetReturnWater()
    {
        // DeviceName is matched by substring, so every device whose name includes the text is
        // returned. The projection keeps six display fields instead of the whole point record.
        var data = _measurementPointService
            .GetWhere(o => o.DeviceName.Contains("混合外回流流量计"))
            .Select(o => new
            {
                o.Workshop,
                o.DeviceName,
                o.PointName,
                o.CurValue,
                o.MonitType,
                o.UpdateTime
            });
        _logger.LogInformation("进行混合外回流流量计数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取生化池流量仪实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetBIOFlow")]
    [HttpGet]
    public IActionResult GetBIOFlow()
    {
        // Both substring tests must pass: the workshop name must contain the bio-tank text and the
        // device name must contain the flow text.
        var data = _measurementPointService
            .GetWhere(o => o.Workshop.Contains("区生化池") && o.DeviceName.Contains("流量"))
            .Select(o => new
            {
                o.Workshop,
                o.DeviceName,
                o.PointName,
                o.CurValue,
                o.MonitType,
                o.UpdateTime
            });
        _logger.LogInformation("进行生化池的流量数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取生化池流量仪当天详细数据
    /// </summary>
    /// <returns></returns>
    [Route("GetFlowDetail")]
    [HttpGet]
    public IActionResult GetFlowDetail(string pointName)
    {
        // Today's local date as yyyy-MM-dd. A history row qualifies only if its RecordTime formats
        // to the same string, so a call at 09:30 returns only rows recorded since 00:00 that day.
        var day=DateTime.Now.ToString("yyyy-MM-dd");
        // Filters to the requested point and projects to camelCase field names. Rows are then
        // sorted ascending by record time, so the earliest reading comes first. GetSludgeDetail,
        // GetDODetail, GetORPDetail and GetLLDetail repeat this same query with only the log text
        // changed, so a change here should be made in all five.
        var data = _measurementHistoryService
            .GetWhere(o => o.PointName == pointName && o.RecordTime.ToString("yyyy-MM-dd")==day)
            .Select(o => new
            {
                deviceName = o.DeviceName,
                deviceValue = o.DeviceValue,
                pointName = o.PointName,
                monitType = o.MonitType,
                updateTime = o.RecordTime
            })
            .OrderBy(o => o.updateTime);
        _logger.LogInformation("进行生化池的流量当天的数值变化趋势查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取PAC实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetPAC")]
    [HttpGet]
    public IActionResult GetPAC()
    {
        // This is a substring match, so any consumption type whose text includes PAC matches. The
        // next three actions use exact equality on ConsumptionType instead.
        var data = _energyConsumptionService
            .GetWhere(o => o.ConsumptionType.Contains("PAC"));
        _logger.LogInformation("进行PAC的累计加药量，瞬时加药流量数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取PAM实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetPAM")]
    [HttpGet]
    public IActionResult GetPAM()
    {
        var data = _energyConsumptionService
            .GetWhere(o => o.ConsumptionType == "PAM");
        _logger.LogInformation("进行PAM的累计加药量，瞬时加药流量数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取乙酸钠的实时数据和累计数据
    /// </summary>
    /// <returns></returns>
    [Route("GetNaAC")]
    [HttpGet]
    public IActionResult GetNaAC()
    {
        var data = _energyConsumptionService
            .GetWhere(o => o.ConsumptionType == "乙酸钠");
        _logger.LogInformation("进行乙酸钠的累计加药量，瞬时加药流量数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取次氯酸钠的实时数据和累计数据
    /// </summary>
    /// <returns></returns>
    [Route("GetNaCIO")]
    [HttpGet]
    public IActionResult GetNaCIO()
    {
        var data = _energyConsumptionService
            .GetWhere(o => o.ConsumptionType=="次氯酸钠");
        _logger.LogInformation("进行次氯酸钠的累计加药量，瞬时加药流量数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取污泥浓度计实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetSludge")]
    [HttpGet]
    public IActionResult GetSludge()
    {
        // Unlike GetReturnWater and GetBIOFlow, this returns whole point records with no
        // projection.
        var data = _measurementPointService
            .GetWhere(o => o.DeviceName.Contains("污泥浓度"));
        _logger.LogInformation("进行污泥浓度计实时数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取气体流量实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetJQBQQTLL")]
    [HttpGet]
    public IActionResult GetJQBQQTLL()
    {
        // Both conditions must hold: the consumption type must equal JQBQ exactly and the point
        // name must contain the gas-flow feedback text. GetJQBQFMKD reads the same type with a
        // different point name text, so the two actions split the JQBQ rows between them.
        var data = _energyConsumptionService
            .GetWhere(o => o.ConsumptionType=="JQBQ" && o.PointName.Contains("气体流量计反馈值"));
        _logger.LogInformation("进行气体流量实时数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取阀门开度反馈实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetJQBQFMKD")]
    [HttpGet]
    public IActionResult GetJQBQFMKD()
    {
        var data = _energyConsumptionService
            .GetWhere(o => o.ConsumptionType=="JQBQ" && o.PointName.Contains("阀门开度反馈"));
        _logger.LogInformation("进行阀门开度反馈实时数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取污泥浓度计当天详细数据
    /// </summary>
    /// <returns></returns>
    [Route("GetSludgeDetail")]
    [HttpGet]
    public IActionResult GetSludgeDetail(string pointName)
    {
        var day=DateTime.Now.ToString("yyyy-MM-dd");
        var data = _measurementHistoryService
            .GetWhere(o => o.PointName == pointName && o.RecordTime.ToString("yyyy-MM-dd")==day)
            .Select(o => new
            {
                deviceName = o.DeviceName,
                deviceValue = o.DeviceValue,
                pointName = o.PointName,
                monitType = o.MonitType,
                updateTime = o.RecordTime
            })
            .OrderBy(o => o.updateTime);
        _logger.LogInformation("进行污泥浓度计当天的数值变化趋势查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取DO实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetDO")]
    [HttpGet]
    public IActionResult GetDO()
    {
        // Exact equality, so only rows whose ConsumptionType is exactly DO are returned, with no
        // projection.
        var data = _energyConsumptionService
            .GetWhere(o => o.ConsumptionType == "DO");
        _logger.LogInformation("进行DO仪实时数据查询");
        return toResponse(data);
    }
    
    /// <summary>
    /// 获取DO当天详细数据
    /// </summary>
    /// <returns></returns>
    [Route("GetDODetail")]
    [HttpGet]
    public IActionResult GetDODetail(string pointName)
    {
        var day=DateTime.Now.ToString("yyyy-MM-dd");
        var data = _measurementHistoryService
            .GetWhere(o => o.PointName == pointName && o.RecordTime.ToString("yyyy-MM-dd")==day)
            .Select(o => new
            {
                deviceName = o.DeviceName,
                deviceValue = o.DeviceValue,
                pointName = o.PointName,
                monitType = o.MonitType,
                updateTime = o.RecordTime
            })
            .OrderBy(o => o.updateTime);
        _logger.LogInformation("进行DO仪当天的数值变化趋势查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取ORP实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetORP")]
    [HttpGet]
    public IActionResult GetORP()
    {
        // Projects the same six fields as GetReturnWater, in a different order.
        var data = _measurementPointService
            .GetWhere(o => o.DeviceName.Contains("ORP"))
            .Select(o =>new
            {
                o.Workshop,
                o.DeviceName,
                o.CurValue,
                o.PointName,
                o.MonitType,
                o.UpdateTime
            });
        _logger.LogInformation("进行ORP实时数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取ORP当天详细数据
    /// </summary>
    /// <returns></returns>
    [Route("GetORPDetail")]
    [HttpGet]
    public IActionResult GetORPDetail(string pointName)
    {
        var day=DateTime.Now.ToString("yyyy-MM-dd");
        var data = _measurementHistoryService
            .GetWhere(o => o.PointName == pointName && o.RecordTime.ToString("yyyy-MM-dd")==day)
            .Select(o => new
            {
                deviceName = o.DeviceName,
                deviceValue = o.DeviceValue,
                pointName = o.PointName,
                monitType = o.MonitType,
                updateTime = o.RecordTime
            })
            .OrderBy(o => o.updateTime);
        _logger.LogInformation("进行ORP当天的数值变化趋势查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取反硝化滤池液位实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetANFilter")]
    [HttpGet]
    public IActionResult GetANFilter()
    {
        // The workshop must match exactly while the device name only needs to contain the level
        // text. The DataType test drops points with a matching name whose type is not Float.
        var data = _measurementPointService
            .GetWhere(o => o.Workshop=="反硝化滤池" && o.DeviceName.Contains("液位") && o.DataType=="Float");
        _logger.LogInformation("进行反硝滤池的液位计数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取清水池实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetClearWell")]
    [HttpGet]
    public IActionResult GetClearWell()
    {
        // Uses the same workshop and Float filter as GetANFilter, and the clear-well name text
        // itself contains the level text. So every row returned here is also returned by
        // GetANFilter.
        var data = _measurementPointService
            .GetWhere(o => o.Workshop=="反硝化滤池" && o.DeviceName.Contains("清水池液位") && o.DataType=="Float");
        _logger.LogInformation("进行清水池的液位计数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取液位实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetAllLL")]
    [HttpGet]
    public IActionResult GetAllLL()
    {
        // Covers all workshops. A point qualifies only when both MonitType and DeviceName contain
        // the level text and its DataType is Float.
        var data = _measurementPointService
            .GetWhere(o => o.MonitType.Contains("液位") && o.DeviceName.Contains("液位") && o.DataType == "Float");
        _logger.LogInformation("进行液位计数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取液位当天详细数据
    /// </summary>
    /// <returns></returns>
    [Route("GetLLDetail")]
    [HttpGet]
    public IActionResult GetLLDetail(string pointName)
    {
        var day = DateTime.Now.ToString("yyyy-MM-dd");
        var data = _measurementHistoryService
            .GetWhere(o => o.PointName == pointName && o.RecordTime.ToString("yyyy-MM-dd") == day)
            .Select(o => new
            {
                deviceName = o.DeviceName,
                deviceValue = o.DeviceValue,
                pointName = o.PointName,
                monitType = o.MonitType,
                updateTime = o.RecordTime
            })
            .OrderBy(o => o.updateTime);
        _logger.LogInformation("进行液位当天的数值变化趋势查询");
        return toResponse(data);
    }
    /// <summary>
    /// 获取精确曝气流量实时数据
    /// </summary>
    /// <returns></returns>
    [Route("GetAllAeration")]
    [HttpGet]
    public IActionResult GetAllAeration()
    {
        // Same pattern as GetAllLL, with the aeration text required in both MonitType and
        // DeviceName.
        var data = _measurementPointService
            .GetWhere(o => o.MonitType.Contains("曝气") && o.DeviceName.Contains("曝气") && o.DataType == "Float");
        _logger.LogInformation("进行精确曝气流量计数据查询");
        return toResponse(data);
    }
    /// <summary>
    /// 分页查询能耗
    /// </summary>
    /// <returns></returns>
    [Route("Query")]
    [HttpPost]
    public IActionResult Query([FromBody]PageParm parm)
    {
        // Passes the posted PageParm unchanged to QueryPages. Paging and filtering are decided by
        // that service.
        var data =_energyConsumptionService.QueryPages(parm);
        _logger.LogInformation("能耗进行分页查询");
        return toResponse(data);
    }
    /// <summary>
    /// 药耗分析-按周统计
    /// </summary>
    /// <returns></returns>
    [Route("GetSpecialConsumptionByWeek")]
    [HttpGet]
    public IActionResult GetSpecialConsumptionByWeek()
    {
        // Each key is compared with history DeviceName below and becomes one entry of the result.
        // A key with no readings in the week maps to an empty date dictionary rather than being
        // left out.
        Dictionary<string, string> points = new Dictionary<string, string>()
        {
            {"次氯酸钠加药桶12液位","{PLC6_HXJ_MAIN.PLC6_HXJ.次氯酸钠加药桶12液位}"},
            {"次氯酸钠加药桶34液位", "{PLC6_HXJ_MAIN.PLC6_HXJ.次氯酸钠加药桶34液位}"},
            { "PAC 1#流量计", "PLC4.PLC4_PAC.LLLJ1" },
            { "PAC 2#流量计", "PLC4.PLC4_PAC.LLLJ2" },
            { "PAC 3#流量计", "PLC4.PLC4_PAC.LLLJ3" },
            { "PAC 6#流量计", "PLC4.PLC4_PAC.LLLJ4" },
            { "PAC 7#流量计", "PLC4.PLC4_PAC.LLLJ5" },
            { "PAC 8#流量计", "PLC4.PLC4_PAC.LLLJ6" },
            { "乙酸钠1#流量计", "PLC4.PLC4_CHCOONA.LLLJ1" },
            { "乙酸钠2#流量计", "PLC4.PLC4_CHCOONA.LLLJ2" },
            { "乙酸钠3#流量计", "PLC4.PLC4_CHCOONA.LLLJ3" },
            { "乙酸钠6#流量计", "PLC4.PLC4_CHCOONA.LLLJ4" },
            { "乙酸钠7#流量计", "PLC4.PLC4_CHCOONA.LLLJ5" },
            { "乙酸钠8#流量计", "PLC4.PLC4_CHCOONA.LLLJ6" }
        };
        // The seven days built here run from six days ago to today, the current week.
        var month=DateTime.Now.AddDays(-6);
        // The date strings use the same yyyy-MM-dd format as RecordDate, so the Contains test in
        // the queries below compares strings of identical form.
        List<string> dayList=new List<string>();
        for (int i = 0; i < 7; i++)
        {
            dayList.Add(month.AddDays(i).ToString("yyyy-MM-dd"));
        }
        //结果集
        Dictionary<string, Dictionary<string, double>> result = new Dictionary<string, Dictionary<string, double>>();
        //取出所有的数据点
        var measurementHistories=_measurementHistoryService.GetWhere(o => dayList.Contains(o.RecordDate)).OrderBy(o=>o.RecordTime);
        var dosingPoints=_measurementHistoryService
            .GetWhere(o => dayList.Contains(o.RecordDate)&& o.PointName== "[PLC3]SHC_R2_Analm[9].OUT_VAL").OrderBy(o=>o.RecordTime);;
        // The outer map is keyed by device name and each inner map by date. A date with no reading
        // for that device is absent from its inner map, not zero.
        foreach (var item in points)
        {
            Dictionary<string, double> dictionary=new Dictionary<string, double>();
            // Per-device readings are selected in time order, so each date keeps the device's last
            // reading of that date, rounded to two decimals, and result holds it under the name.
            var currentHistories=measurementHistories.Where(o => o.DeviceName == item.Key).OrderBy(o=>o.RecordTime);
            foreach (var history in currentHistories)
            {
                // For example, readings of 3.456 at 08:00 and 4.1 at 20:00 on one date leave 4.1
                // for that date. Math.Round defaults to rounding midpoints to even, so 0.125
                // becomes 0.12.
                dictionary[history.RecordTime.ToString("yyyy-MM-dd")] = Math.Round(history.DeviceValue,2);
            }
            // The keys of points are distinct, so Add here cannot meet a duplicate key.
            result.Add(item.Key, dictionary);
        }
        _logger.LogInformation("药耗分析-按周统计");
        return toResponse(result);
    }
    /// <summary>
    /// 药耗分析-按周统计指定点位
    /// </summary>
    /// <returns></returns>
    [Route("GetSpecialConsumptionByWeekWithPoint")]
    [HttpGet]
    public IActionResult GetSpecialConsumptionByWeekWithPoint(string pointName)
    {
        // month serves both as the start of the date list and as the moving threshold that the
        // loop below compares each reading against.
        var month=DateTime.Now.AddDays(-6);
        List<string> dayList=new List<string>();
        for (int i = 0; i < 7; i++)
        {
            dayList.Add(month.AddDays(i).ToString("yyyy-MM-dd"));
        }
        //取出所有的数据点
        Dictionary<string, double> dictionary=new Dictionary<string, double>();
        // ToArray materialises the ordered readings once, so the loop and the final step can use
        // Length and the ^1 index.
        var currentHistories=_measurementHistoryService
            .GetWhere(o => dayList.Contains(o.RecordDate) && o.PointName==pointName)
            .OrderBy(o=>o.RecordTime)
            .ToArray();
        // A reading is stored only if it is more than 24 hours after month, and month then moves
        // to that reading's time. Since each stored reading is over a day after the previous one,
        // its date is always new, so Add never meets a duplicate key. Example: called at 15:00 on
        // day 10, month starts at 15:00 on day 4. Readings on day 4 fall before the threshold, the
        // first reading after 15:00 on day 5 is stored under day 5, and so on.
        for(int i=0;i<currentHistories.Length;i++)
        {
            var history = currentHistories[i];
            //如果大于24个小时
            if (history.RecordTime > month.AddHours(24))
            {
                dictionary.Add(history.RecordTime.ToString("yyyy-MM-dd"), Math.Round(history.DeviceValue,2));
                // Advancing to the stored reading's own time, not by a fixed day, lets the
                // threshold drift later each day. With hourly readings, each stored time is one
                // hour later than the one before.
                month = history.RecordTime;
            }
        }
        // Skips the final step when nothing was found, since ^1 on an empty array would throw. In
        // that case an empty dictionary is returned.
        if (currentHistories.Length > 0)
        {
            // The indexer is used instead of Add because the last reading's date may already hold
            // a value from the loop. The newest reading always replaces it, so the final date
            // shows the latest value.
            dictionary[currentHistories[^1].RecordTime.ToString("yyyy-MM-dd")] = Math.Round(currentHistories[^1].DeviceValue,2);
        }
        _logger.LogInformation("药耗分析-按周统计指定点位");
        return toResponse(dictionary);
    }
    /// <summary>
    /// 药耗分析-按月统计指定点位
    /// </summary>
    /// <returns></returns>
    [Route("GetSpecialConsumptionByMonthWithPoint")]
    [HttpGet]
    public IActionResult GetSpecialConsumptionByMonthWithPoint(string pointName)
    {
        // Builds 31 date strings, from 30 days ago through today. month again doubles as the
        // threshold for the loop below.
        var month=DateTime.Now.AddDays(-30);
        List<string> dayList=new List<string>();
        for (int i = 0; i < 31; i++)
        {
            dayList.Add(month.AddDays(i).ToString("yyyy-MM-dd"));
        }
        //取出所有的数据点
        Dictionary<string, double> dictionary=new Dictionary<string, double>();
        var currentHistories=_measurementHistoryService
            .GetWhere(o => dayList.Contains(o.RecordDate) && o.PointName==pointName)
            .OrderBy(o=>o.RecordTime)
            .ToArray();
        // Same reduction as the weekly action over the longer window. Readings dated on the first
        // day of the window can never pass the threshold, and at most one value per date is kept.
        for(int i=0;i<currentHistories.Length;i++)
        {
            var history = currentHistories[i];
            //如果大于24个小时
            if (history.RecordTime > month.AddHours(24))
            {
                dictionary.Add(history.RecordTime.ToString("yyyy-MM-dd"), Math.Round(history.DeviceValue,2));
                month = history.RecordTime;
            }
        }
        if (currentHistories.Length > 0)
        {
            // As in the weekly action, the newest reading overwrites or adds its own date, so
            // today's entry reflects the most recent value.
            dictionary[currentHistories[^1].RecordTime.ToString("yyyy-MM-dd")] = Math.Round(currentHistories[^1].DeviceValue,2);
        }
        _logger.LogInformation("药耗分析-按月统计指定点位");
        return toResponse(dictionary);
    }
}
