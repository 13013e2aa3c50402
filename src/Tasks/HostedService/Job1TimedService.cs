/*
 * Hosted service that logs one line at start and then once a minute on a thread-pool timer;
 * stopping halts further callbacks and disposal releases the timer.
 */
using Microsoft.Extensions.Hosting;

namespace ZALRIRO.System.Tasks.HostedService
{
    /// <summary>
    /// 计时器，每分钟执行一次
    /// </summary>
    public class Job1TimedService : IHostedService, IDisposable
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private Timer _timer;

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _timer = new Timer(o => logger.Info("Job1TimedService 执行"), null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stops the timer without disposing it, since the host disposes the service
            // separately; the ?. covers StopAsync without a prior StartAsync.
            _timer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
