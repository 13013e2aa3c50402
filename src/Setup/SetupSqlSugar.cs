/*
 * Registers a factory that gives every dependency-injection scope its own SqlSugar client, built
 * from the DbConnection settings.
 */
using ZALRIRO.System.Common;

using SqlSugar;

namespace ZALRIRO.System.Hostd.Setup
{
    /// <summary>
    /// sqlsugar 启动服务
    /// </summary>
    public static class SetupSqlSugar
    {
        /// <summary>
        /// 启动数据库
        /// </summary>
        /// <param name="services"></param>
        public static void AddSqlsugarSetup(this IServiceCollection services)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));

            services.AddScoped<ISqlSugarClient>(x =>
            {
                // Configuration is read each time a client is created. DbType is stored as the
                // enum's integer value, and a missing key converts to 0, which selects whichever
                // DbType member has that value.
                return new SqlSugarClient(new ConnectionConfig()
                {
                    ConnectionString = AppSettings.Configuration["DbConnection:ConnectionString"],
                    DbType = (DbType)Convert.ToInt32(AppSettings.Configuration["DbConnection:DbType"]),//设置数据库类型
                    IsAutoCloseConnection = true,//自动释放数据务，如果存在事务，在事务结束后释放
                    InitKeyType = InitKeyType.Attribute //从实体特性中读取主键自增列信息
                });

            });
        }


    }

}
