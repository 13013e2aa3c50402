/*
 * ASP.NET Core middleware that logs requests whose path contains "api". For those requests it
 * reads the request body, runs the rest of the pipeline with the response written into a memory
 * buffer, copies that buffer to the real response stream, and logs elapsed milliseconds and the
 * body at NLog Trace level. Other requests pass straight through untouched. Buffering is enabled
 * before the body is read, so the stream can be rewound for later readers such as model binding.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ZALRIRO.System.Hostd.Middleware
{
    /// <summary>
    /// 自定义http中间件
    /// </summary>
    public class RequestMiddleware
    {
        private readonly RequestDelegate _next;
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public RequestMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // This is a case-insensitive substring test, so "/API/x" and also "/rapid" take the
            // logging path.
            if (context.Request.Path.Value.ToLower().Contains("api"))
            {
                //获取request body
                context.Request.EnableBuffering();

                // Saved so the real response stream can be restored after the buffered pipeline
                // run.
                Stream originalBody = context.Response.Body;

                // Each request keeps its own stopwatch, as requests run at the same time.
                Stopwatch stopwatch = Stopwatch.StartNew();

                //获取请求body内容
                var requestContent = await GetRequesContent(context);

                using (var ms = new MemoryStream())
                {
                    context.Response.Body = ms;

                    try
                    {
                        await _next.Invoke(context);
                    }
                    finally
                    {
                        // Puts the original stream back for the middleware that runs before this one,
                        // also when a later one throws.
                        context.Response.Body = originalBody;
                    }

                    // Reached only if the pipeline did not throw; an exception skips both the copy
                    // and the log. Rewinding is needed because the buffer's position is at its end
                    // after writing, and copying from there would send nothing.
                    ms.Position = 0;
                    await ms.CopyToAsync(originalBody);
                }
                stopwatch.Stop();

                //输出日志
                var log = new NLog.LogEventInfo
                {
                    Message = "Success",
                    Properties =
                                {
                                    ["Elapsed"] = stopwatch.ElapsedMilliseconds,
                                    ["RequestBody"] = requestContent
                                }
                };
                logger.Trace(log);
            }
            else
            {
                await _next(context);
            }
        }

        /// <summary>
        /// 获取请求body内容
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private async Task<string> GetRequesContent(HttpContext context)
        {
            var request = context.Request;

            // The reader is not disposed, which leaves the request stream open for middleware and
            // model binding that read it later.
            var stream = new StreamReader(request.Body);

            string body = await stream.ReadToEndAsync() ?? "";

            if (!string.IsNullOrEmpty(body))
            {
                // Rewinds so later readers see the full body; an empty body is left as is, since
                // there is nothing to reread.
                request.Body.Position = 0;
            }

            return body;
        }
    }
}
