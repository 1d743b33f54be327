/*
 * Compares the highest VersionNumber in the SchemaVersion table with an expected number and logs
 * the outcome. Calls chain Expect, Check, then LogResult: Check keeps the version read, or any
 * exception, in fields instead of throwing, and LogResult reports the error, a mismatch or the
 * match.
 */
using System;
using JalvotraApiDb.DaoClasses;
using NLog;
using Npgsql;

namespace ZenviVik.Helpers
{
    internal class SchemaVersionChecker
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stays 0 when Expect is not called before LogResult.
        /// </summary>
        private int _expected;
        private int? _actual;
        private Exception _exception;

        public SchemaVersionChecker Expect(int versionNumber)
        {
            _expected = versionNumber;
            return this;
        }

        public SchemaVersionChecker Check()
        {
            try
            {
                using (var connection = new NpgsqlConnection(CommonDaoBase.ActualConnectionString))
                using (var command = new NpgsqlCommand("SELECT MAX(\"VersionNumber\") FROM \"SchemaVersion\"", connection))
                {
                    connection.Open();
                    var value = command.ExecuteScalar();
                    // An empty table yields NULL, kept as null, which never equals _expected and
                    // is logged as unknown.
                    _actual = value is DBNull ? (int?)null : Convert.ToInt32(value);
                }
            }
            catch (Exception exception)
            {
                _exception = exception;
            }

            return this;
        }

        public void LogResult()
        {
            if (_exception != null)
                MyLogger.Error(_exception, $"Schema version check failed: {_exception.Message}");
            else if (_actual != _expected)
                MyLogger.Error($"Database schema version is {_actual?.ToString() ?? "unknown"}, expected {_expected}.");
            else
                MyLogger.Info($"Database schema version {_actual} as expected.");
        }
    }
}
