/*
 * An MVC action filter that checks model validation before an action runs. If validation failed,
 * it skips the action and returns a JSON ApiResult with status code 400 and every validation
 * message joined by " | ". Nothing is done after the action runs.
 */
using ZALRIRO.System.Model;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;

namespace ZALRIRO.System.Hostd.Global
{
    /// <summary>
    /// 全局自定义记录日志的拦截器
    /// </summary>
    public class GlobalActionMonitor : Attribute, IActionFilter
    {
        public GlobalActionMonitor()
        {

        }

        /// <summary>
        /// 方法执行之后执行
        /// </summary>
        /// <param name="context"></param>
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        /// <summary>
        /// 方法执行之前执行
        /// </summary>
        /// <param name="context"></param>
        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (context.ModelState.IsValid)
                return;

            //设置参数不正确的时候处理
            ApiResult result = new ApiResult();
            // The 400 is carried only inside the JSON body; this code sets no HTTP status on the
            // JsonResult.
            result.StatusCode = 400;
            foreach (var item in context.ModelState.Values)
            {
                foreach (var error in item.Errors)
                {
                    // The separator goes only between messages, so errors "A" and "B" give "A |
                    // B", with no leading separator.
                    if (!string.IsNullOrEmpty(result.Message))
                        result.Message += " | ";
                    result.Message += error.ErrorMessage;
                }
            }

            // Setting Result here stops the action from executing.
            context.Result = new JsonResult(result);
        }
    }
}
