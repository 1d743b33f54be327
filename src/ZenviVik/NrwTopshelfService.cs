using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Hangfire;
using Hangfire.LiteDB;
using Hangfire.Storage.Monitoring;
using NLog;
using ZenviVik.BusinessLogic;
using ZenviVik.Helpers;

namespace ZenviVik
{
    /// <summary>
    /// Topshelf service that runs a one-worker Hangfire server on LiteDB storage and registers the
    /// recurring jobs.
    /// </summary>
    public class NrwTopshelfService
    {
        private const string Queue = "default";
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();
        private BackgroundJobServer _server;

        /// <summary>
        /// Storage must be configured before the server is created. Jobs left enqueued in the
        /// default queue are deleted on every start, before the recurring jobs are registered
        /// again.
        /// </summary>
        public bool Start()
        {
            ConfigureHangfire();
            _server = CreateBackgroundJobServer();
            DeleteOldHangfireJobs();
            ConfigureRecurringJobs();
            return true;
        }

        public bool Stop()
        {
            // Stop may be called without a successful Start, hence the null check.
            _server?.Dispose();
            return true;
        }

        private static void ConfigureHangfire()
        {
            Directory.CreateDirectory(Path.Combine(AssemblyUtility.GetAssemblyDirectory(), "data"));
            // A fetched job that is not finished within 3 hours becomes visible again and may run
            // a second time, so jobs must stay under this limit.
            var storageOptions = new LiteDbStorageOptions {InvisibilityTimeout = TimeSpan.FromHours(3)};

            GlobalConfiguration.Configuration.UseLiteDbStorage(@"data\ZenviVik-Hangfire.db", storageOptions);
        }

        private void ConfigureRecurringJobs()
        {
            // By default, we want the HttpRemoteServerChecker to be active, unless configured so.
            var watchIfWteServerIsAlive = Regex.IsMatch(
                System.Configuration.ConfigurationManager.AppSettings["WatchIfWteServerIsAlive"] ?? "true",
                @"^\s*(?:true|yes|1)\s*$",
                RegexOptions.IgnoreCase);

            if (watchIfWteServerIsAlive)
            {
                // Cron: every 20 minutes from 07:00 to 23:40, Monday to Saturday.
                RecurringJob.AddOrUpdate(
                    HttpRemoteServerChecker.RecurringJobId,
                    () => HttpRemoteServerChecker.CheckAndScheduleRecheck(),
                    "*/20 7-23 * * 1-6",
                    null,
                    Queue);
            }
            else
            {
                // Removes a job registered by an earlier run while the setting was on, so it stops
                // firing.
                RecurringJob.RemoveIfExists(HttpRemoteServerChecker.RecurringJobId);
            }

            // Cron: minutes 1, 6, 11 … 56 of every hour. This never lands on minutes 0, 20 or 40,
            // when the checker fires.
            RecurringJob.AddOrUpdate(
                StoredProcedureRunner.RecurringJobId,
                () => StoredProcedureRunner.Run(),
                "1-59/5 * * * *",
                null,
                Queue);
        }

        private static BackgroundJobServer CreateBackgroundJobServer()
        {
            MyLogger.Debug("CreateBackgroundJobServer");
            // WorkerCount 1 means jobs run one at a time, never in parallel.
            var jobServerOptions = new BackgroundJobServerOptions
            {
                ServerName = "ZenviVik",
                WorkerCount = 1,

                // + + +
                // Maximum time between two heartbeats. It means after this timeout Hangfire will consider
                // this server is stopped, and new servers will be able to remove its timed out background
                // jobs. At the same time, timed out background jobs of this server will be requeued.
                ServerTimeout = TimeSpan.FromMinutes(15),

                // + + +
                // Background job server create a priodic task for plannig delayed jobs. Due to large
                // value of this interval, jobs, scheduled to a future time, processed with delay. Default value is
                // 15 seconds.
                SchedulePollingInterval = TimeSpan.FromSeconds(3),

                // + + +
                // Configures the server to process only jobs from a certain list of queues.
                // By default a server listens to the "default" queue.
                // A server will process jobs from the specified queues in an order they have been defined.
                // Warning! Queue names must be lower-cased, match the following regexp ^[a-z0-9_-]{1,20}$,
                //          and a target storage may have other queue name restrictions.
                Queues = new[] {Queue}
            };
            return new BackgroundJobServer(jobServerOptions);
        }

        /// <summary>
        /// Removes every job currently enqueued in the default queue and returns how many were
        /// removed, or 0 when the queue is empty. Fetching up to int.MaxValue returns them all in
        /// one page.
        /// </summary>
        private static int DeleteOldHangfireJobs()
        {
            var keys = JobStorage.Current.GetMonitoringApi()
                .EnqueuedJobs(Queue, 0, int.MaxValue)
                .Select(x => x.Key).ToArray();
            if (keys.Length == 0)
            {
                MyLogger.Info("DeleteOldHangfireJobs: queue 'default' is empty.");
                return 0;
            }

            MyLogger.Warn($"DeleteOldHangfireJobs; delete from 'default': {string.Join(", ", keys)}");
            foreach (var key in keys)
            {
                BackgroundJob.Delete(key);
            }

            return keys.Length;
        }
    }
}
