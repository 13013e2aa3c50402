/*
 * Loads appsettings.json from the application base directory into one static configuration at
 * first use; without that file, the first access throws.
 */
using Microsoft.Extensions.Configuration;

namespace ZALRIRO.System.Common
{
    /// <summary>
    /// 配置文件，读取程序目录下的appsettings.json，主机建立前即可使用
    /// </summary>
    public static class AppSettings
    {
        public static IConfiguration Configuration { get; } = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .Build();
    }
}
