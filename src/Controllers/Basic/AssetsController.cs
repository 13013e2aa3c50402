/*
 * Web API controller for asset records. The upload endpoint accepts a spreadsheet, saves it under
 * files/ in a per-day folder, converts it to text and hands that text to the assets service, which
 * returns how many records were stored. Other endpoints return the template workbook, full or
 * paged lists, lookups by key or device code, grouped statistics, and inserts. Each action logs
 * through the injected logger. Most wrap their result with toResponse; the file download and the
 * insert do not.
 */
using ZALRIRO.System.Model;
using ZALRIRO.System.Tasks;
using Mapster;
using Microsoft.AspNetCore.Mvc;
using ZALRIRO.System.Interfaces;
using ZALRIRO.System.Hostd.Util;
using SqlSugar;
using Microsoft.AspNetCore.Http;
using ZALRIRO.System.Hostd.Extensions;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace ZALRIRO.System.Hostd.Controllers.Basic
{
        [Route("api/[controller]")]
        [ApiController]
        public class AssetsController : BaseController
        {
            private readonly Microsoft.Extensions.Logging.ILogger<AssetsController> _logger;

            private readonly TokenManager _tokenManager;

            private readonly IAssetsService _AssetsService;

            private readonly IUnitOfWork _unitOfWork;

            public AssetsController(ILogger<AssetsController> logger, TokenManager tokenManager, IAssetsService AssetsService, IUnitOfWork unitOfWork)
            {
                _logger = logger;
                _tokenManager = tokenManager;
                _AssetsService = AssetsService;
                _unitOfWork = unitOfWork;
            }

            /// <summary>
            /// The upload uses two try blocks. The first saves and converts the file; the second
            /// passes the text to the service. The service is called only after conversion has
            /// produced sheetData. Either block logs the exception as a warning and then rethrows
            /// it.
            /// </summary>
            [Route("UpdateAssets")]
            [HttpPost]
            public IActionResult UploadFile([FromForm(Name = "file")] IFormFile file)
            {
                string sheetData =string.Empty;
                try
                {
                    // The storage root depends on the process's current working directory.
                    string filePath =Directory.GetCurrentDirectory() +"/files/";
                    // The extension is lower-cased, so ".XLSX" passes the check. A name with no
                    // extension gives an empty string, which is rejected.
                    string fileExt = Path.GetExtension(file.FileName).ToLower();
                    Guid FileGuid = Guid.NewGuid();
                    string guidStr = FileGuid.ToString();
                    // Only the original extension is kept. A fresh GUID name means two uploads
                    // with the same original name do not overwrite each other.
                    string fileName = guidStr + fileExt;
                    string[] allowFileExt = new string[] { ".xls", ".xlsx", ".csv" };
                    // This is 4 * 1024 * 1024 = 4,194,304 bytes, and the error message divides
                    // back to show "4 MB". The type check runs before the size check.
                    int maxFileSize = 1024 * 1024 * 4;
                    if (allowFileExt.Contains(fileExt) == false)
                    {
                        return toResponse(StatusCodeType.Error, "上传失败，未经允许上传类型");
                    }
                    else if (file.Length > maxFileSize)
                    {
                        return toResponse(StatusCodeType.Error, "上传图片过大，不能超过 " + (maxFileSize / 1024 / 1024).ToString() + " MB");
                    }
                    // Uploads are grouped by the local date in yyyyMMdd form. CreateDirectory also
                    // creates the files/ folder itself if it is absent.
                    string dateFolder = $"/{DateTime.Now:yyyyMMdd}/";
                    var serverDirectory = filePath + dateFolder;
                    if (!Directory.Exists(serverDirectory))
                    {
                        Directory.CreateDirectory(serverDirectory);
                    }
                    // The using block closes the stream before the conversion reads the same path.
                    using (FileStream fs = new FileStream(serverDirectory + fileName, FileMode.Create))
                    {
                        file.CopyTo(fs);
                    }
                    var fileNamePath = serverDirectory + fileName;
                
                // Conversion works from the saved path, so the upload has to be written to disk
                // first.
                sheetData=StreamUtil.ConvertExcelToTxt(fileNamePath);
            }
                catch(Exception ex)
                {
                    _logger.LogWarning(ex, ex.Message);
                    throw ex; // 抛出异常，请求失败
                }

                try
                {
                    var dt = _AssetsService.UpdateAssetsRecord(sheetData);
                    // dt is the count returned by the service, and it is inserted into the success
                    // message.
                    return toResponse<string>($"资产表清空后，{dt}条记录成功入库");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, ex.Message);
                    throw ex; // 抛出异常，请求失败
                }
            }
        /// <summary>
        /// Reads all of files/temp.xlsx into memory and returns it as a binary download named
        /// temp.xlsx. ReadAllBytes throws if the template file is not there.
        /// </summary>
        [Route("DownloadAssetsTemplete")]
        [HttpGet]
        public IActionResult DownloadFile()
        {
            string filePath = Directory.GetCurrentDirectory() + "/files/";            
            string fileName = "temp.xlsx";
            string serverDirectory = filePath + fileName;
            // 读取文件内容到字节数组  
            byte[] fileBytes = global::System.IO.File.ReadAllBytes(serverDirectory);

            // 设置响应头以指示文件下载  
            return File(fileBytes, "application/octet-stream", "temp.xlsx");
        }


        /// <summary>
        /// 列表查询
        /// </summary>
        /// <returns></returns>
        /// <response code="200">返回列表集合</response>
        [Route("GetList")]
        [HttpGet]
        public IActionResult GetList()
        {
            // These are the same arguments used by the fallback branch of StaticsAssets and by the
            // query in GetByAssetID.
            var lstResult = _AssetsService.GetAll(false, 3600);

            _logger.LogInformation("Assets获取列表查询");

            return toResponse<List<ZALRIRO.System.Model.Assets>>(lstResult);
        }

        /// <summary>
        /// 进行分页查询
        /// </summary>
        /// <param name="parm">参数</param>
        /// <returns></returns>
        /// <response code="200">返回列表集合</response>
        [Route("Query")]
        [HttpPost]
        public IActionResult Query([FromBody] PageParm parm)
        {
            var lstResult = _AssetsService.QueryPages(parm);

            _logger.LogInformation("Assets进行分页查询");

            return toResponse<PagedInfo<ZALRIRO.System.Model.Assets>>(lstResult);
        }

        /// <summary>
        /// 进行主键查询
        /// </summary>
        /// <returns></returns>
        /// <response code="200">返回单实体对象</response>
        [Route("GetById")]
        [HttpGet]
        public IActionResult GetById(object id)
        {
            var entityData = _AssetsService.GetId(id);

            _logger.LogInformation("Assets进行主键查询");

            return toResponse<ZALRIRO.System.Model.Assets>(entityData);
        }

        /// <summary>
        /// 按设备编码查询
        /// </summary>
        /// <returns></returns>
        /// <response code="200">返回列表集合</response>
        [Route("GetByAssetID")]
        [HttpGet]
        public IActionResult GetByAssetID(string id = null)
        {
            // A null or empty id returns an error response without querying.
            if (string.IsNullOrEmpty(id))
            {
                return toResponse(StatusCodeType.Error, "Id 不能为空");
            }

            _logger.LogInformation("Unit进行主键查询");

            // Matches DeviceCode exactly and returns every matching asset as a list.
            return toResponse<List<ZALRIRO.System.Model.Assets>>(_AssetsService.GetWhere(o => o.DeviceCode == id, false, 3600));
        }

        /// <summary>
        /// 统计
        /// </summary>
        /// <returns></returns>
        /// <response code="200">返回列表集合</response>
        [Route("StaticsAssets")]
        [HttpGet]
        public IActionResult StaticsAssets(string type = "major")
        {
            _logger.LogInformation("Assets进行统计查询");

            // The comparison is case-sensitive. Only "major" and "critical" select a grouping; any
            // other value, such as "Major", falls through to the full list.
            if (type.Equals("major"))
            {
                var result = _AssetsService.QueryAssetsGroupByMajor();
                return toResponse(result);

            }
            else if (type.Equals("critical"))
            {
                var result = _AssetsService.QueryAssetsGroupByCriticallity();
                return toResponse(result);

            }
            else {
                var lstResult = _AssetsService.GetAll(false, 3600);

                return toResponse(lstResult);
            }
        }

        /// <summary>
        /// 进行添加操作
        /// </summary>
        /// <param name="data">实体</param>
        /// <returns></returns>
        /// <response code="200">返回添加成功与否真假值</response>
        [Route("Insert")]
        [HttpPost]
        public bool Add([FromBody] ZALRIRO.System.Model.Assets data)
        {
            var dt = _AssetsService.Add(data);

            _logger.LogInformation("资产信息发生新增操作");

            // Returns a bare boolean rather than a wrapped response. It is true when the service
            // reports a count above zero.
            return dt > 0;
        }
    }
}
