/*
 * Wraps controller results in ApiResult JSON: one helper reports success with a payload, the other
 * a chosen code and message without data; the code goes in the body, not in the HTTP status.
 */
using Microsoft.AspNetCore.Mvc;
using ZALRIRO.System.Model;

namespace ZALRIRO.System.Hostd.Extensions
{
    /// <summary>
    /// 控制器基类，统一以ApiResult返回
    /// </summary>
    public class BaseController : ControllerBase
    {
        public static IActionResult toResponse<T>(T data)
        {
            return new JsonResult(new ApiResult { StatusCode = (int)StatusCodeType.Success, Message = "success", Data = data });
        }

        public static IActionResult toResponse(StatusCodeType statusCode, string message)
        {
            return new JsonResult(new ApiResult { StatusCode = (int)statusCode, Message = message });
        }
    }

    /// <summary>
    /// 令牌管理
    /// </summary>
    public class TokenManager
    {
    }
}
