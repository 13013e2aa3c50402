using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using ZALRIRO.System.Model;

namespace ZALRIRO.System.Tasks
{
    /// <summary>
    /// 任务调度管理
    /// </summary>
    public interface ITaskSchedulerServer
    {
        Task<ApiResult> AddTaskScheduleAsync(SysTasksQz tasksQz);
    }

    public class TaskSchedulerServer : ITaskSchedulerServer
    {
        private readonly Task<IScheduler> _scheduler;

        public TaskSchedulerServer(IJobFactory jobFactory)
        {
            _scheduler = new StdSchedulerFactory().GetScheduler().ContinueWith(t =>
            {
                t.Result.JobFactory = jobFactory;
                return t.Result;
            });
        }

        /// <summary>
        /// 按cron表达式调度任务类，结果写在Message中
        /// </summary>
        public async Task<ApiResult> AddTaskScheduleAsync(SysTasksQz tasksQz)
        {
            var jobType = typeof(TaskSchedulerServer).Assembly.GetType(tasksQz.ClassName ?? "");
            if (jobType == null || !typeof(IJob).IsAssignableFrom(jobType))
                return new ApiResult { StatusCode = (int)StatusCodeType.Error, Message = $"任务【{tasksQz.Name}】添加失败：找不到任务类{tasksQz.ClassName}" };
            if (!CronExpression.IsValidExpression(tasksQz.Cron ?? ""))
                return new ApiResult { StatusCode = (int)StatusCodeType.Error, Message = $"任务【{tasksQz.Name}】添加失败：cron表达式{tasksQz.Cron}无效" };

            var scheduler = await _scheduler;
            var job = JobBuilder.Create(jobType).WithIdentity(tasksQz.Id.ToString()).Build();
            var trigger = TriggerBuilder.Create().WithIdentity(tasksQz.Id.ToString()).WithCronSchedule(tasksQz.Cron).Build();
            await scheduler.ScheduleJob(job, trigger);
            await scheduler.Start();
            return new ApiResult { StatusCode = (int)StatusCodeType.Success, Message = $"任务【{tasksQz.Name}】添加成功" };
        }
    }

    /// <summary>
    /// 从容器创建任务，每次执行都是新的对象
    /// </summary>
    public class JobFactory : IJobFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public JobFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            return (IJob)_serviceProvider.GetRequiredService(bundle.JobDetail.JobType);
        }

        public void ReturnJob(IJob job)
        {
            (job as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// 同步生产订单
    /// </summary>
    public class Job_SyncProductOrder : IJob
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            logger.Info($"Job_SyncProductOrder 执行：{context.FireTimeUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
            return Task.CompletedTask;
        }
    }
}
