/*
 * Configures the web host: controllers with a global action filter, SignalR, Swagger, SqlSugar,
 * task scheduling and MQTT go into the service collection, and Autofac registers the service
 * classes by namespace. Configure then builds the pipeline, maps controllers and the device hub,
 * schedules tasks and starts MQTT, blocking until it has started.
 */
using Autofac;
using ZALRIRO.System.Hostd.Authorization;
using ZALRIRO.System.Hostd.Extensions;
using ZALRIRO.System.Hostd.Global;
using ZALRIRO.System.Hostd.Hubs;
using ZALRIRO.System.Hostd.Middleware;
using ZALRIRO.System.Hostd.Service;
using ZALRIRO.System.Hostd.Setup;
using ZALRIRO.System.Interfaces;
using ZALRIRO.System.Tasks;

namespace ZALRIRO.System.Hostd;

public class Startup
{
    public void ConfigureServices(IServiceCollection services)
    {
        // 参数校验失败由GlobalActionMonitor统一返回
        services.AddControllers(options => options.Filters.Add<GlobalActionMonitor>())
            .ConfigureApiBehaviorOptions(options => options.SuppressModelStateInvalidFilter = true);
        services.AddSignalR();
        services.AddSwaggerGen(options => options.OperationFilter<AppendAuthorizeFilter>());
        services.AddSqlsugarSetup();
        services.AddTaskSchedulers();
        services.AddMQTTSetup();
        services.AddSingleton<TokenManager>();
        services.AddSingleton<MQTTService>();
    }

    // 注册ZALRIRO.System.Services下的服务
    public void ConfigureContainer(ContainerBuilder builder)
    {
        // Matches the namespace exactly, so types in sub-namespaces are left out; each type is
        // registered under every interface it implements, one instance per lifetime scope, which
        // in ASP.NET Core means per request.
        builder.RegisterAssemblyTypes(typeof(Startup).Assembly)
            .Where(type => type.Namespace == "ZALRIRO.System.Services")
            .AsImplementedInterfaces()
            .InstancePerLifetimeScope();
    }

    public void Configure(IApplicationBuilder app, ISysTasksQzService tasksQzService, ITaskSchedulerServer schedulerServer, MQTTService mqttService)
    {
        // First in the pipeline, so it wraps every later middleware, including Swagger and the
        // endpoints.
        app.UseMiddleware<RequestMiddleware>();
        app.UseSwagger();
        app.UseSwaggerUI();
        app.UseRouting();
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            endpoints.MapHub<DeviceHub>("/deviceHub");
        });
        app.UseAddTaskSchedulers(tasksQzService, schedulerServer);
        // GetResult rethrows any startup failure of the MQTT service, so Configure and with it
        // host startup fail.
        mqttService.Start().GetAwaiter().GetResult();
    }
}
