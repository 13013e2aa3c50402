/*
 * Serves water-metering data over HTTP: live point lists and paged queries come from the
 * measurement point service, while per-day charts and daily totals are built from the measurement
 * history service. History reads filter by workshop, record date, device name or monitoring type,
 * project each row to name, value, type and record time, and sort by record time. Chart actions
 * then split the rows into two parallel arrays, values and formatted times, so entry i of one
 * belongs to entry i of the other. Every action returns its result through
 * BaseController.toResponse.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ZALRIRO.System.Hostd.Extensions;
using ZALRIRO.System.Interfaces;
using ZALRIRO.System.Model;
using ZALRIRO.System.Model.DeviceDto;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

namespace ZALRIRO.System.Hostd.Controllers
{
    /// <summary>
    /// 计量测试
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class MeasurementController : BaseController
    {
        private readonly ILogger<DeviceController> _logger;
        private readonly TokenManager _tokenManager;

        private readonly IDeviceService _deviceService;
        private readonly IMeasurementPointService _measurementPointService;
        private readonly IMeasurementHistoryService _measurementHistoryService;
        private readonly IDeviceWarningService _deviceWarningService;
        private readonly IUnitOfWork _unitOfWork;

        public MeasurementController(ILogger<DeviceController> logger, TokenManager tokenManager,
            IDeviceService deviceService, IMeasurementPointService measurementPointService,
            IMeasurementHistoryService measurementHistoryService, IDeviceWarningService deviceWarningService,
            IUnitOfWork unitOfWork)
        {
            _logger = logger;
            _tokenManager = tokenManager;
            _deviceService = deviceService;
            _deviceWarningService = deviceWarningService;
            _measurementPointService = measurementPointService;
            _measurementHistoryService = measurementHistoryService;
            _unitOfWork = unitOfWork;
        }
        /// <summary>
        /// 参数列表-进水
        /// </summary>
        /// <returns></returns>
        [Route("GetInletList")]
        [HttpGet]
        public IActionResult GetInletList()
        {
            // The service builds the whole inlet list; the controller only logs and wraps it.
            var data = _measurementPointService.GetInletList();

            _logger.LogInformation("Device获取进水参数");
            return BaseController.toResponse(data);

        }

        /// <summary>
        /// 参数列表-进水
        /// </summary>
        /// <returns></returns>
        [Route("GetInletListByDay")]
        [HttpGet]
        public IActionResult GetInletListByDay(string day, string dataType)
        {
            // The dataType parameter does two jobs. When it equals the instantaneous-flow literal,
            // it is matched against MonitType. Any other value falls through to the second block
            // and is matched as a device name instead.
            if(dataType == "瞬时流量")
            {
                // Rows are limited to the inlet instrument room, and RecordDate is compared by
                // exact string equality, so day must be written in the same text form as the
                // stored dates. The ascending sort lets a chart read left to right in time.
                var measureList = _measurementHistoryService.GetWhere(o => o.Workshop == "进水仪表间" && o.RecordDate == day && o.MonitType == dataType).Select(o => new { 
                deviceName = o.DeviceName,
                deviceValue = o.DeviceValue,
                monitType = o.MonitType,
                updateTime = o.RecordTime
                }).OrderBy(o => o.updateTime);
                var flowValues = new List<float>();
                var dateTimes = new List<string>();
                foreach(var measure in measureList)
                {
                    flowValues.Add(measure.deviceValue);
                    // "HH:mm" drops the seconds: a reading at 08:15:42 is labelled "08:15". Two
                    // readings in the same minute therefore get identical labels, though both
                    // values are kept.
                    dateTimes.Add(measure.updateTime.ToString("HH:mm"));
                }
                _logger.LogInformation("测点获取历史进水参数");
                var wd = new
                {
                    flowData = flowValues.ToArray(),
                    dateTime = dateTimes.ToArray()
                };
                return BaseController.toResponse(wd);
            }

            {
                // This block runs for every dataType other than the instantaneous-flow literal,
                // and filters on DeviceName rather than MonitType.
                var measureList = _measurementHistoryService.GetWhere(o => o.Workshop == "进水仪表间" && o.RecordDate == day && o.DeviceName == dataType).Select(o => new
                {
                    deviceName = o.DeviceName,
                    deviceValue = o.DeviceValue,
                    monitType = o.MonitType,
                    updateTime = o.RecordTime
                }).OrderBy(o => o.updateTime);
                var flowValues = new List<float>();
                var dateTimes = new List<string>();
                foreach (var measure in measureList)
                {
                    flowValues.Add(measure.deviceValue);
                    // The format writes a literal "00" for the seconds: 08:15:42 becomes
                    // "08:15:00". The labels look like full times but carry only minute precision.
                    dateTimes.Add(measure.updateTime.ToString("HH:mm:00"));
                }
                _logger.LogInformation("测点获取历史进水参数");
                var wd = new
                {
                    flowData = flowValues.ToArray(),
                    dateTime = dateTimes.ToArray()
                };
                return BaseController.toResponse(wd);
            }
            
        }

        /// <summary>
        /// 测点历史数据
        /// </summary>
        /// <returns></returns>
        [Route("GetHistoryByDay")]
        [HttpGet]
        public IActionResult GetHistoryByDay(string day, string pointName)
        {
            // There is no workshop filter here, so pointName alone picks the rows from any
            // workshop. Day still needs an exact string match.
            var measureList = _measurementHistoryService.GetWhere(o => o.RecordDate == day && o.PointName == pointName).Select(o => new
            {
                deviceName = o.DeviceName,
                deviceValue = o.DeviceValue,
                monitType = o.MonitType,
                updateTime = o.RecordTime
            }).OrderBy(o => o.updateTime);
            var flowValues = new List<float>();
            var dateTimes = new List<string>();
            foreach (var measure in measureList)
            {
                flowValues.Add(measure.deviceValue);
                // Unlike the inlet and outlet charts, the seconds are kept: 08:15:42 stays
                // "08:15:42".
                dateTimes.Add(measure.updateTime.ToString("HH:mm:ss"));
            }
            // pointName is passed as a structured logging argument that fills the {pointName}
            // placeholder, rather than being concatenated into the message.
            _logger.LogInformation("测点获取{pointName}历史进水参数", pointName);
            var wd = new
            {
                flowData = flowValues.ToArray(),
                dateTime = dateTimes.ToArray()
            };
            return BaseController.toResponse(wd);

        }

        /// <summary>
        /// 进出水累计流量
        /// </summary>
        /// <returns></returns>
        [Route("GetWaterByDay")]
        [HttpGet]
        public IActionResult GetWaterByDay(string day)
        {
            // The descending sort puts the latest cumulative reading of the day for the inlet
            // meter first. The outlet query below does the same for the outlet room.
            var measureList = _measurementHistoryService.GetWhere(o => o.Workshop == "进水仪表间" && o.RecordDate == day && o.DeviceName == "进水流量计" && o.MonitType == "累计流量").Select(o => new
            {
                deviceName = o.DeviceName,
                deviceValue = o.DeviceValue,
                monitType = o.MonitType,
                updateTime = o.RecordTime
            }).OrderByDescending(o => o.updateTime);
            var measureList2 = _measurementHistoryService.GetWhere(o => o.Workshop == "出水仪表间" && o.RecordDate == day && o.DeviceName == "出水流量计" && o.MonitType == "累计流量").Select(o => new
            {
                deviceName = o.DeviceName,
                deviceValue = o.DeviceValue,
                monitType = o.MonitType,
                updateTime = o.RecordTime
            }).OrderByDescending(o => o.updateTime);
            // Both totals default to 0 when the day has no matching record, so the caller cannot
            // tell a missing reading from a zero reading.
            float water = 0;
            float water2 = 0;
            if (measureList.Count()>=1)
            {
                // The result is the last meter reading, not a difference. With readings 1200 at
                // 08:00 and 1350 at 23:50, water becomes 1350.
                water = measureList.ToArray()[0].deviceValue;
            }
            if (measureList2.Count() >= 1)
            {
                water2 = measureList2.ToArray()[0].deviceValue;
            }
            _logger.LogInformation("测点获取历史进出水总量");
            var wd = new
            {
                water = water,
                water2 = water2
            };
            return BaseController.toResponse(wd);
        }
        /// <summary>
        /// 参数列表-出水
        /// </summary>
        /// <returns></returns>
        [Route("GetOutletList")]
        [HttpGet]
        public IActionResult GetOutletList()
        {
            var data = _measurementPointService.GetOutletList();

            _logger.LogInformation("Device获取出水参数");
            return BaseController.toResponse(data);

        }
        /// <summary>
        /// 参数列表-出水
        /// </summary>
        /// <returns></returns>
        [Route("GetOutletListByDay")]
        [HttpGet]
        public IActionResult GetOutletListByDay(string day, string dataType)
        {
            // This mirrors the inlet device-name branch for the outlet instrument room. Here
            // dataType is always matched as a device name, and times are labelled "HH:mm".
            var measureList = _measurementHistoryService.GetWhere(o => o.Workshop == "出水仪表间" && o.RecordDate == day && o.DeviceName == dataType).Select(o => new
            {
                deviceName = o.DeviceName,
                deviceValue = o.DeviceValue,
                monitType = o.MonitType,
                updateTime = o.RecordTime
            }).OrderBy(o => o.updateTime);
            var flowValues = new List<float>();
            var dateTimes = new List<string>();
            foreach (var measure in measureList)
            {
                flowValues.Add(measure.deviceValue);
                dateTimes.Add(measure.updateTime.ToString("HH:mm"));
            }
            _logger.LogInformation("测点获取历史出水参数");
            var wd = new
            {
                flowData = flowValues.ToArray(),
                dateTime = dateTimes.ToArray()
            };
            return BaseController.toResponse(wd);

        }

        /// <summary>
        /// 进出水累计流量
        /// </summary>
        /// <returns></returns>
        [Route("GetTodayIOW")]
        [HttpGet]
        public IActionResult GetTodayIOW()
        {
            // The day is computed from the local clock minus one day. A call on 2 March queries
            // "yyyy-MM-dd" text for 1 March, so the history part reflects yesterday.
            DateTime dt = DateTime.Now;
            dt = dt.AddDays(-1);
            string day = dt.ToString("yyyy-MM-dd");
            // This history query has no workshop filter; device name, type and date alone select
            // the rows. The descending sort puts the day's last reading first.
            var listS = _measurementHistoryService.GetWhere(o => o.MonitType == "累计流量" && o.DeviceName == "进水流量计" && o.RecordDate == day).OrderByDescending(o => o.RecordTime);
            // The array is filled in a fixed order: yesterday's inlet reading, yesterday's outlet
            // reading, then the two live points. A history entry is added only when a row exists,
            // so the array holds two to four items and later positions shift when a reading is
            // missing.
            List<Model.MeasurementDto.IOW> iOWs = new List<Model.MeasurementDto.IOW>();
            if (listS.Count() >= 1)
            {
                MeasurementHistory measureHistory = listS.ToArray()[0];
                Model.MeasurementDto.IOW iow = new Model.MeasurementDto.IOW() { DeviceName = measureHistory.DeviceName, MonitType = measureHistory.MonitType, ValueDate = measureHistory.RecordTime, Value = measureHistory.DeviceValue };
                iOWs.Add(iow);
            }
            var listS2 = _measurementHistoryService.GetWhere(o => o.MonitType == "累计流量" && o.DeviceName == "出水流量计" && o.RecordDate == day).OrderByDescending(o => o.RecordTime);
            if (listS2.Count() >= 1)
            {
                MeasurementHistory measureHistory = listS2.ToArray()[0];
                Model.MeasurementDto.IOW iow = new Model.MeasurementDto.IOW() { DeviceName = measureHistory.DeviceName, MonitType = measureHistory.MonitType, ValueDate = measureHistory.RecordTime, Value = measureHistory.DeviceValue };
                iOWs.Add(iow);
            }


            // The live cumulative values come from the measurement point table rather than from
            // history.
            var lists = _measurementPointService.GetWhere(o => o.MonitType =="累计流量" && (o.DeviceName == "进水流量计" || o.DeviceName == "出水流量计"));
            // At least two matching points are required; with fewer, the index access throws.
            // Which meter sits at index 0 follows the order GetWhere returns, not the device name.
            MeasurementPoint measure = lists[0];
            // CurValue is turned into a float with Convert.ToSingle, and ValueDate is taken from
            // UpdateTime, whereas the history entries use RecordTime.
            Model.MeasurementDto.IOW iow1 = new Model.MeasurementDto.IOW() { DeviceName = measure.DeviceName, MonitType = measure.MonitType, ValueDate = measure.UpdateTime, Value = Convert.ToSingle(measure.CurValue) };
            iOWs.Add(iow1);
            MeasurementPoint measure2 = lists[1];
            Model.MeasurementDto.IOW iow2 = new Model.MeasurementDto.IOW() { DeviceName = measure2.DeviceName, MonitType = measure2.MonitType, ValueDate = measure2.UpdateTime, Value = Convert.ToSingle(measure2.CurValue) };
            iOWs.Add(iow2);
            _logger.LogInformation("测点获取历史出水参数");
            return BaseController.toResponse(iOWs.ToArray());
        }



        /// <summary>
        /// 查询数据
        /// </summary>
        /// <param name="parm"></param>
        /// <returns></returns>
        [Route("Query")]
        [HttpPost]
        public IActionResult Query([FromBody] PageParm parm)
        {
            // Paging, filtering and sorting are left entirely to QueryPages; the request body is
            // passed through unchanged.
            var data = _measurementPointService.QueryPages(parm);

            _logger.LogInformation("DeviceBa进行分页查询");
            return BaseController.toResponse(data);
        }
    }
}
