/*
 * Builds and runs the web host inside an NLog setup. The logger is loaded from appsettings before
 * the host exists, so a failure while building or running it can still be logged. The host then
 * uses Autofac as its container, can run as a Windows service, and serves the Startup class on
 * URLs read from configuration.
 */
using Autofac.Extensions.DependencyInjection;
using ZALRIRO.System.Common;
using NLog.Web;
using Quartz;

namespace ZALRIRO.System.Hostd;

public class Program
{
    public static void Main(string[] args)
    {
        var logger = NLog.LogManager
            .Setup()
            .LoadConfigurationFromAppSettings()
            .GetCurrentClassLogger();

        try
        {
            var builder = CreateHostBuilder(args);
            builder.Build().Run();
        }
        catch (Exception exception)
        {
            //NLog: catch setup errors
            logger.Error(exception, "Stopped program because of exception");
            // Rethrowing keeps the original stack trace and lets the process end with the error,
            // while the finally block still flushes NLog.
            throw;
        }
        finally
        {
            // 确保在应用停止时清除NLog资源
            NLog.LogManager.Shutdown();
        }
    }

    // 配置NLog日志
    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureServices((hostContext, services) =>
            {
            })
            .UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .UseWindowsService()
            .ConfigureWebHostDefaults(webBuilder =>
            {
                // Startup:ApiUrls holds one or more URLs separated by semicolons, so a value "a;b"
                // makes the server listen on both; the key must be present, since Split is called
                // on its value directly.
                webBuilder.UseStartup<Startup>().UseUrls(AppSettings.Configuration["Startup:ApiUrls"].Split(";"))
                .ConfigureKestrel(serverOptions =>
                {
                    // Kestrel otherwise rejects synchronous reads and writes of request and
                    // response bodies with an InvalidOperationException.
                    serverOptions.AllowSynchronousIO = true;
                })
                .ConfigureLogging(logging =>
                {
                    logging.ClearProviders();
                    logging.SetMinimumLevel(LogLevel.Trace);
                    logging.AddDebug();
                    logging.AddConsole();
                });
            }
    ).UseNLog();
}
