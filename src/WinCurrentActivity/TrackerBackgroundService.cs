using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cynero.Api;
using Cynero.Data;
using Microsoft.EntityFrameworkCore;

namespace Cynero.WinCurrentActivity
{
    /// <summary>
    /// Sends the time tracked to the web service: once a minute while it runs, and once more when
    /// it stops. Each span carries the project and task chosen at the moment it is sent.
    /// </summary>
    public class TrackerBackgroundService
    {
        private static readonly TimeSpan SEND_INTERVAL = TimeSpan.FromMinutes(1);

        private readonly ApiClient apiClient;
        // HomeView's DbCntxt serves the UI thread only, so the service reads through its own.
        private readonly DbCntxt dbCntxt = new();
        private readonly SemaphoreSlim sending = new(1, 1);
        private CancellationTokenSource? cancellation;
        private DateTime lastSend;

        public TrackerBackgroundService(ApiClient apiClient)
        {
            this.apiClient = apiClient;
        }

        /// <summary>Starts tracking, unless it already runs.</summary>
        public Task StartAsync()
        {
            if (cancellation == null)
            {
                cancellation = new CancellationTokenSource();
                lastSend = DateTime.UtcNow;
                RunAsync(cancellation.Token);
            }
            return Task.CompletedTask;
        }

        /// <summary>Ends tracking and sends the span since the last send.</summary>
        public void StopService()
        {
            if (cancellation != null)
            {
                cancellation.Cancel();
                cancellation = null;
                _ = SendSpanAsync();
            }
        }

        private async void RunAsync(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(SEND_INTERVAL, token);
                    await SendSpanAsync();
                }
            }
            catch (OperationCanceledException) { }
        }

        private async Task SendSpanAsync()
        {
            // The span is taken at once, so that a restart right after a stop begins a new one.
            var startTime = lastSend;
            var endTime = lastSend = DateTime.UtcNow;
            await sending.WaitAsync();
            try
            {
                var project = await dbCntxt.SavedProject.AsNoTracking().OrderByDescending(p => p.Id).FirstOrDefaultAsync();
                var task = await dbCntxt.SavedTask.AsNoTracking().OrderByDescending(t => t.Id).FirstOrDefaultAsync();
                await apiClient.PostAsync("api/v1/app/user-activity", new
                {
                    project_id = project?.Id ?? 0,
                    task_id = task?.Id ?? 0,
                    start_time = startTime.ToString("o"),
                    end_time = endTime.ToString("o")
                });
            }
            catch (Exception) { }
            finally
            {
                sending.Release();
            }
        }
    }
}
