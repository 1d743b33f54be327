// Stand-in for Hangfire.LiteDB (not served here): hands the storage on to Hangfire.InMemory.
using System;
using Hangfire.InMemory;
using NLog;

namespace Hangfire.LiteDB
{
    public sealed class LiteDbStorageOptions
    {
        public TimeSpan InvisibilityTimeout { get; set; } = TimeSpan.FromMinutes(30);
    }

    public static class LiteDbStorageExtensions
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Options are ignored; Hangfire.LiteDB would open the connection string as a LiteDB
        /// database.
        /// </summary>
        public static IGlobalConfiguration<InMemoryStorage> UseLiteDbStorage(
            this IGlobalConfiguration configuration, string connectionString, LiteDbStorageOptions options)
        {
            MyLogger.Info($"Hangfire storage {connectionString} is kept in memory (Hangfire.InMemory): jobs do not outlive the process.");
            return configuration.UseInMemoryStorage();
        }
    }
}
