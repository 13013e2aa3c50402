/*
 * Exposes HTTP endpoints under api/Device that return device lists, device online figures and
 * device warning (event) statistics for reporting. Each action calls an injected service, writes
 * an information log entry and wraps the result with toResponse from BaseController. Date-based
 * warning statistics use the server's local clock (DateTime.Now). They compare either formatted
 * date strings or rolling time windows.
 */
using ZALRIRO.System.Extensions;
using ZALRIRO.System.Hostd.Extensions;
using ZALRIRO.System.Interfaces;
using ZALRIRO.System.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;

namespace ZALRIRO.System.Hostd.Controllers {
    /// <summary>
    /// The [controller] token resolves to the class name without its Controller suffix, so every
    /// action route begins with api/Device.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class DeviceController : BaseController {
        private readonly ILogger<DeviceController> _logger;
        private readonly TokenManager _tokenManager;
        private readonly IDeviceService _deviceService;

        private readonly IMeasurementPointService _measurementPointService;
        private readonly IMeasurementHistoryService _measurementHistoryService;
        private readonly IDeviceWarningService _deviceWarningService;

        private readonly IUnitOfWork _unitOfWork;

        public DeviceController(ILogger<DeviceController> logger, TokenManager tokenManager, IDeviceService deviceService
            , IMeasurementPointService measurementPointService, IMeasurementHistoryService measurementHistoryService, IDeviceWarningService deviceWarningService
            , IUnitOfWork unitOfWork) {
            this._logger = logger;
            this._tokenManager = tokenManager;
            this._deviceService = deviceService;
            this._deviceWarningService = deviceWarningService;
            this._measurementPointService = measurementPointService;
            this._measurementHistoryService = measurementHistoryService;
            this._unitOfWork = unitOfWork;
        }

        /// <param name="parm"></param>
        /// <returns></returns>
        [Route("QueryDeviceEvents")]
        [HttpPost]
        public IActionResult QueryDeviceEvents([FromBody] PageParm parm) {
            // The paging parameters are passed to the warning service unchanged, so paging and
            // filtering rules live in that service.
            var item = _deviceWarningService.QueryPages(parm);
            _logger.Log(LogLevel.Information, "DeviceEvents进行分页查询");
            return toResponse(item);
        }

        [Route("QueryDeviceEventsCount")]
        [HttpGet]
        public IActionResult QueryDeviceEventsCount() {
            // Today is matched by comparing each RecordTime formatted as yyyy-MM-dd with this
            // string, so the Current count follows the server's local calendar day.
            var day = DateTime.Now.ToString("yyyy-MM-dd");

            var item = _deviceWarningService.GetCount(o => true);
            var item1 = _deviceWarningService.GetCount(o => o.RecordTime.ToString("yyyy-MM-dd") == day);
            // last7 and last30 are rolling windows measured back from the current moment, not
            // whole calendar days. A call at 14:00 counts warnings recorded after 14:00 seven days
            // earlier.
            var item2 = _deviceWarningService.GetCount(o => o.RecordTime > DateTime.Now.AddDays(-7));
            var item3 = _deviceWarningService.GetCount(o => o.RecordTime > DateTime.Now.AddDays(-30));

            _logger.Log(LogLevel.Information, "DeviceEvents进行分页查询");
            // These property names (Total, Current, last7, last30) set the JSON shape that callers
            // receive.
            var result = new { Total = item, Current = item1, last7 = item2, last30 = item3 };
            return toResponse(result);
        }


        [Route("QueryTodayDeviceEvent")]
        [HttpGet]
        public IActionResult QueryTodayDeviceEvent() {
            // The current hour bounds the buckets, so the result covers only the hours of today
            // that have begun.
            var hour = DateTime.Now.Hour;
            var day = DateTime.Now.ToString("yyyy-MM-dd");
            // Today's warnings are loaded once and then counted per hour in memory, rather than
            // with one service call per hour.
            var items = _deviceWarningService.GetWhere(o => o.RecordTime.ToString("yyyy-MM-dd") == day);
            Dictionary<string, int> dir = new Dictionary<string, int>();
            // The loop runs from hour 0 to the current hour inclusive. A call at 09:40 therefore
            // produces ten keys, from "00:00" to "09:00", and an hour with no warnings gets a
            // count of 0.
            for (int i = 0; i < hour + 1; i++) {
                var count = items.Count(o => o.RecordTime.ToString("yyyy-MM-dd HH") == day + " " + i.ToString("D2"));
                dir.Add(i.ToString("D2") + ":00", count);
            }
            return toResponse(dir);
        }

        [Route("GetDeviceOnlineState")]
        [HttpGet]
        public IActionResult GetDeviceOnlineState() {

            var item = _deviceService.QueryDeviceOnlineCount();

            _logger.Log(LogLevel.Information, "Device获取列表查询");
            return toResponse(item);
        }

        [Route("GetDeviceOnlineDeviceTypeCount")]
        [HttpGet]
        public IActionResult GetDeviceOnlineDeviceTypeCount() {

            var item = _deviceService.GetDeviceOnlineDeviceTypeCount();

            _logger.Log(LogLevel.Information, "Device获取列表查询");
            return toResponse(item);
        }

        [Route("GetDeviceFailureCount")]
        [HttpGet]
        public IActionResult GetDeviceFailureCount() {

            // Failure counts come from the warning service rather than the device service.
            var item = _deviceWarningService.QueryDeviceOnlineCount();

            _logger.Log(LogLevel.Information, "Device获取列表查询");
            return toResponse(item);
        }

        [Route("GetDeviceDeviceOnlineDuration")]
        [HttpGet]
        public IActionResult GetDeviceDeviceOnlineDuration() {

            // LastOnlineSpanTime is the number of hours since LastOnlineTime, rounded to two
            // decimals. A device last online 90 minutes ago gives 1.5, and a device that was never
            // online gives 0.
            var item = _deviceService.GetWhere(o => true).Select(o => {
                return new {
                    Workshop = o.Workshop,
                    DeviceName = o.DeviceName,
                    LastOnlineTime = o.LastOnlineTime,
                    LastOnlineSpanTime = o.LastOnlineTime != null ? Math.Round(DateTime.Now.Subtract(o.LastOnlineTime.Value).TotalHours, 2) : 0,
                    ContinuityOnlineDuration = o.ContinuityOnlineDuration,
                    TotalOnlineDuration = o.TotalOnlineDuration,
                };
            });
            _logger.Log(LogLevel.Information, "Device获取列表查询");
            return toResponse(item);
        }

        [Route("GeDevicetList")]
        [HttpGet]
        public IActionResult GeDevicetList() {
            var list = _deviceService.GetAll();
            _logger.Log(LogLevel.Information, "Device获取列表查询");
            return toResponse(list.ToArray());
        }


        [Route("GeDevicetByName")]
        [HttpGet]
        public IActionResult GeDevicetByName(string workshop, string? deviceName) {
            // SqlSugar's WhereIF adds the device-name filter only when deviceName is non-empty.
            // Without it, the action returns every device in the workshop.
            var list = _deviceService.GetWhere(o => o.Workshop == workshop).WhereIF(!string.IsNullOrEmpty(deviceName), o => o.DeviceName == deviceName);
            _logger.Log(LogLevel.Information, "Device获取列表查询");
            return toResponse(list.ToArray());
        }

        /// <param name="parm"></param>
        /// <returns></returns>
        [Route("Query")]
        [HttpPost]
        public IActionResult Query([FromBody] PageParm parm) {
            // Paging is delegated to the device service in the same way as QueryDeviceEvents
            // delegates to the warning service.
            var item = _deviceService.QueryPages(parm);
            _logger.Log(LogLevel.Information, "Device进行分页查询");
            return toResponse(item);
        }

    }

}
