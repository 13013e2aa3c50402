/*
 * Checks cross-cutting parts of the host. These are request logging by RequestMiddleware, both
 * through the app and on hand-built contexts, and the Swagger document with the SYSTOKEN header
 * filter. They also include the scheduled tasks seeded by AppFixture and the timed service,
 * thumbnails made with SkiaSharp, and the JSON helpers in StreamUtil. Log assertions read the
 * console output captured by the fixture.
 */
using System.Data;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Filters;
using FilterDescriptor = Microsoft.AspNetCore.Mvc.Filters.FilterDescriptor;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using SkiaSharp;
using Swashbuckle.AspNetCore.SwaggerGen;
using Xunit;
using ZALRIRO.System.Hostd.Authorization;
using ZALRIRO.System.Hostd.Middleware;
using ZALRIRO.System.Hostd.Util;

namespace ZALRIRO.System.Hostd.Tests;

public class PlatformTests : AppTest
{
    public PlatformTests(AppFixture app) : base(app) { }

    [Fact]
    public void Api_requests_are_logged_with_body_and_elapsed_time()
    {
        // Lower-case names in the anonymous object give the exact body text the log line is
        // expected to repeat.
        App.Client.PostAsJsonAsync("api/Measurement/Query", new { pageIndex = 1, pageSize = 7 }).Result.EnsureSuccessStatusCode();
        Assert.True(App.LogHas("|ZALRIRO.System.Hostd.Middleware.RequestMiddleware|Success Elapsed="));
        Assert.True(App.LogHas("RequestBody={\"pageIndex\":1,\"pageSize\":7}"));

        // A request that finishes while another runs leaves the other's time alone, and one that
        // throws gives the response stream back.
        var gate = new TaskCompletionSource();
        // This delegate stands in for the rest of the pipeline. /api/slow waits on gate, /api/fail
        // throws before any task exists, and every other path completes at once.
        var middleware = new RequestMiddleware(context => context.Request.Path == "/api/slow" ? gate.Task
            : context.Request.Path == "/api/fail" ? throw new InvalidOperationException() : Task.CompletedTask);
        // Each body is the request's own path, so the Elapsed value of /api/slow can be picked out
        // of the log by its RequestBody.
        HttpContext Request(string path) => new DefaultHttpContext { Request = { Path = path, Body = new MemoryStream(Encoding.UTF8.GetBytes(path)) } };
        var failing = Request("/api/fail");
        var body = failing.Response.Body;
        Assert.ThrowsAsync<InvalidOperationException>(() => middleware.InvokeAsync(failing)).Wait();
        // After the exception the middleware must have put the original response stream back.
        Assert.Same(body, failing.Response.Body);
        // Slow is left pending while fast finishes, and gate is only released after 300 ms. An
        // Elapsed of at least 300 therefore shows fast did not reset slow's start time.
        var slow = middleware.InvokeAsync(Request("/api/slow"));
        middleware.InvokeAsync(Request("/api/fast")).Wait();
        Thread.Sleep(300);
        gate.SetResult();
        slow.Wait();
        Assert.InRange(long.Parse(Regex.Match(App.Log, @"Elapsed=(\d+), RequestBody=/api/slow").Groups[1].Value), 300, 10000);
    }

    [Fact]
    public void Swagger_lists_the_api_and_SYSTOKEN_goes_only_on_authorized_operations()
    {
        var json = App.Client.GetStringAsync("swagger/v1/swagger.json").Result;
        foreach (var path in new[] { "/api/Device/Query", "/api/Assets/UpdateAssets", "/api/Measurement/GetInletList", "/api/EnergyConsumption/GetPAC" })
            Assert.Contains(path, json);
        // The served document is expected to contain no SYSTOKEN, while the filter applied by hand
        // below adds it.
        Assert.DoesNotContain("SYSTOKEN", json);

        OpenApiOperation Apply(IFilterMetadata filter)
        {
            var action = new ActionDescriptor { FilterDescriptors = new List<FilterDescriptor> { new FilterDescriptor(filter, 0) } };
            var operation = new OpenApiOperation();
            // Only the action's filter descriptors are filled in, and the other context arguments
            // are null.
            new AppendAuthorizeFilter().Apply(operation, new OperationFilterContext(new ApiDescription { ActionDescriptor = action }, null, null, null));
            return operation;
        }
        Assert.Equal("SYSTOKEN", Assert.Single(Apply(new AuthorizationAttribute()).Parameters).Name);
        // A filter other than AuthorizationAttribute leaves the operation without parameters.
        Assert.Empty(Apply(new Global.GlobalActionMonitor()).Parameters);
    }

    [Fact]
    public void Started_tasks_run_on_their_cron_unknown_classes_and_bad_crons_are_reported_and_the_timer_ticks()
    {
        // These lines come from the SysTasksQz rows seeded in the fixture. The every-second cron
        // runs Job_SyncProductOrder, while the unknown class and the cron "nope" are each
        // reported.
        Assert.True(App.LogHas("Job_SyncProductOrder 执行"));
        Assert.True(App.LogHas("找不到任务类ZALRIRO.System.Tasks.NoSuchJob"));
        Assert.True(App.LogHas("cron表达式nope无效"));
        Assert.True(App.LogHas("Job1TimedService 执行"));
    }

    [Fact]
    public void GenerateThumbnail_shrinks_larger_images_and_keeps_the_prefix()
    {
        // 40x20 is larger than the 10x10 target, so the image must be shrunk. The same call with a
        // 40x20 target returns the input unchanged.
        using var bitmap = new SKBitmap(40, 20);
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
        var image = "data:image/png;base64," + Convert.ToBase64String(data.ToArray());
        var thumbnail = StreamUtil.GenerateThumbnail(image, 10, 10);
        Assert.StartsWith("data:image/png;base64,", thumbnail);
        using var shrunk = SKBitmap.Decode(Convert.FromBase64String(thumbnail.Split(',')[1]));
        // The result is exactly 10x10, so the 2:1 shape of the source is not kept.
        Assert.Equal((10, 10), (shrunk.Width, shrunk.Height));
        Assert.Equal(image, StreamUtil.GenerateThumbnail(image, 40, 20));
    }

    public class User
    {
        public string UserName { get; set; }
    }

    [Fact]
    public void Json_helpers_follow_their_documented_examples()
    {
        // Property names come out camelCase, and the two-argument form wraps the count and rows as
        // total and rows.
        Assert.Equal("{\"userName\":\"a\"}", StreamUtil.ObjToJson(new User { UserName = "a" }));
        Assert.Equal("{\"total\":2,\"rows\":[1,2]}", StreamUtil.ObjToJson(2, new[] { 1, 2 }));
        var table = new DataTable();
        table.Columns.Add("c");
        table.Rows.Add("a\"b");
        table.Rows.Add(DBNull.Value);
        // A double quote inside a cell is escaped and DBNull becomes an empty string, while a
        // table with no rows gives an empty array.
        Assert.Equal("{\"name\":[{\"c\":\"a\\\"b\"},{\"c\":\"\"}]}", StreamUtil.ObjToJson("name", table));
        Assert.Equal("{\"Count\":50,\"list\":[{\"c\":\"a\\\"b\"},{\"c\":\"\"}]}", StreamUtil.ObjToJson("list", 50, table));
        Assert.Equal("{\"k\":\"v\",\"name\":[{\"c\":\"a\\\"b\"},{\"c\":\"\"}]}", StreamUtil.ObjToJson("name", new Dictionary<string, string> { ["k"] = "v" }, table));
        Assert.Equal("{\"name\":[]}", StreamUtil.ObjToJson("name", table.Clone()));
        Assert.Equal("a", StreamUtil.JsonToObj<User>("{\"userName\":\"a\"}").UserName);
        // Malformed JSON yields null instead of an exception.
        Assert.Null(StreamUtil.JsonToObj<User>("{bad"));
        // Only the first letter is raised: orderNo becomes OrderNo.
        Assert.Equal("OrderNo", new UppercaseNamingStrategy().GetPropertyName("orderNo", false));
    }
}
