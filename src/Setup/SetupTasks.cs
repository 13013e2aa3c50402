/*
 * Registers the Quartz job factory, the task scheduler server, Job_SyncProductOrder and a hosted
 * timer service. At startup, every stored task whose IsStart is true is added to the scheduler.
 * UseAddTaskSchedulers needs the ITaskSchedulerServer registered here, and its caller supplies it.
 */
using ZALRIRO.System.Interfaces;
using ZALRIRO.System.Tasks;
using ZALRIRO.System.Tasks.HostedService;
using NLog.Web;
using Quartz.Spi;

namespace ZALRIRO.System.Hostd.Setup
{
    public static class SetupTasks
    {
        public static void AddTaskSchedulers(this IServiceCollection services)
        {

            if (services == null) throw new ArgumentNullException(nameof(services));
            //各种类型的任务
            //工厂模式由JobFactory类实现，保证每次执行都是新建Job类的对象
            //JobFactory实现Quartz.Spi.IJobFactory接口，
            //在JobFactory类中，使用_serviceProvider提供对象管理实际上就是Autofac容器对象对象管理
            services.AddSingleton<IJobFactory, JobFactory>();
            //任务调度管理
            services.AddSingleton<ITaskSchedulerServer, TaskSchedulerServer>();
            //计时器
            services.AddTransient<Job_SyncProductOrder>();
            // The host starts Job1TimedService along with the application and stops it on
            // shutdown.
            services.AddHostedService<Job1TimedService>();
        }

        //计划任务
        public static IApplicationBuilder UseAddTaskSchedulers(this IApplicationBuilder app, ISysTasksQzService tasksQzService, ITaskSchedulerServer schedulerServer)
        {
            //所有任务
            var logger = NLog.LogManager.Setup().LoadConfigurationFromAppSettings().GetCurrentClassLogger();
            var taskSchedules = tasksQzService.GetWhere(m => m.IsStart == true);
            foreach (var taskSchedule in taskSchedules)
            {
                // Result blocks until each task is added, so tasks go in one at a time in query
                // order; a failure surfaces as an AggregateException and skips the remaining
                // tasks.
                var res = schedulerServer.AddTaskScheduleAsync(taskSchedule).Result;

                // The message is logged at Debug level whether the add succeeded or not.
                logger.Debug($"{res.Message}");
            }
            return app;
        }
    }

}
