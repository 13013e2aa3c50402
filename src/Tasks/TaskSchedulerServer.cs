/*
 * Schedules stored task records with Quartz: AddTaskScheduleAsync checks the record's class and
 * cron text, creates one scheduler on first use with the container-backed JobFactory, then adds a
 * job and trigger and starts the scheduler. JobFactory resolves the job type from the service
 * provider when a trigger fires and disposes it afterwards if it is disposable.
 */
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
        private readonly IJobFactory _jobFactory;
        private IScheduler _scheduler;

        public TaskSchedulerServer(IJobFactory jobFactory)
        {
            _jobFactory = jobFactory;
        }

        /// <summary>
        /// 按cron表达式调度任务类，结果写在Message中
        /// </summary>
        public async Task<ApiResult> AddTaskScheduleAsync(SysTasksQz tasksQz)
        {
            // ClassName must be the full name of a type in this assembly that implements IJob,
            // such as ZALRIRO.System.Tasks.Job_SyncProductOrder; otherwise an Error result comes
            // back.
            var jobType = typeof(TaskSchedulerServer).Assembly.GetType(tasksQz.ClassName ?? "");
            if (jobType == null || !typeof(IJob).IsAssignableFrom(jobType))
                return new ApiResult { StatusCode = (int)StatusCodeType.Error, Message = $"任务【{tasksQz.Name}】添加失败：找不到任务类{tasksQz.ClassName}" };
            // Quartz cron text starts with seconds, e.g. "0 0/5 * * * ?" fires every five minutes;
            // invalid text returns Error before any scheduler exists.
            if (!CronExpression.IsValidExpression(tasksQz.Cron ?? ""))
                return new ApiResult { StatusCode = (int)StatusCodeType.Error, Message = $"任务【{tasksQz.Name}】添加失败：cron表达式{tasksQz.Cron}无效" };

            // Built once and kept, so all tasks share this scheduler and its job factory.
            if (_scheduler == null)
            {
                _scheduler = await new StdSchedulerFactory().GetScheduler();
                _scheduler.JobFactory = _jobFactory;
            }
            // Job and trigger both take the task Id as key; a second call for the same Id makes
            // ScheduleJob throw instead of returning an Error result.
            var job = JobBuilder.Create(jobType).WithIdentity(tasksQz.Id.ToString()).Build();
            var trigger = TriggerBuilder.Create().WithIdentity(tasksQz.Id.ToString()).WithCronSchedule(tasksQz.Cron).Build();
            await _scheduler.ScheduleJob(job, trigger);
            await _scheduler.Start();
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
            // GetRequiredService throws when the job type is not registered, so every scheduled
            // IJob class has to be in the container.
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
