/*
 * Runs two import procedures in a fixed order, catching and logging each failure so the second
 * still runs when the first fails. Errors are logged per procedure name; a shared static
 * dictionary keeps each name's last full log time, so the stack trace is written at most once per
 * two hours and otherwise only the message.
 */
using NLog;
using JalvotraApiDb.StoredProcedureCallerClasses;
using System;
using System.Collections.Generic;

namespace ZenviVik.BusinessLogic
{
    public static class StoredProcedureRunner
    {
        /// <summary>
        /// Keys must match the names passed to LogException, or the lookup throws
        /// KeyNotFoundException; MinValue makes each procedure's first error log in full.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LogTimeExceptionStackTrace = new Dictionary<string, DateTime>{{ "CoJalvotraActieveMedewerkersUpsert", DateTime.MinValue }, { "ExJalvotraActieveOrdersUpsert", DateTime.MinValue } };

        public const string RecurringJobId = nameof(StoredProcedureRunner);
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        public static void Run()
	    {
		    CoJalvotraActieveMedewerkersUpsert();
	        ExJalvotraActieveOrdersUpsert();

            MyLogger.Debug("End StoredProcedureRunner");
        }

	    private static void CoJalvotraActieveMedewerkersUpsert()
	    {
	        try
	        {
	            MyLogger.Debug("Running import procedure CoJalvotraActieveMedewerkersUpsert.");
	            // Wait blocks until the asynchronous call completes; a failure arrives wrapped in
	            // AggregateException, which the catch logs.
	            ViewOnderhoud.CoNrwActieveMedewerkersUpsert.RunAsync().Wait();
	        }
	        catch (Exception ex)
	        {
	            LogException(ex, "CoJalvotraActieveMedewerkersUpsert");
            }
	    }

        private static void ExJalvotraActieveOrdersUpsert()
        {
            try
            {
                MyLogger.Debug("Running import procedure ExJalvotraActieveOrdersUpsert.");
                ActionProcedures.ExJalvotraActieveOrdersUpsert();
            }
            catch (Exception ex)
            {
                LogException(ex, "ExJalvotraActieveOrdersUpsert");
            }
        }

        private static void LogException(Exception exception, string from)
        {
            // Example: after a full log at 10:00 UTC, an error at 11:30 (1.5 hours) logs only the
            // message, while one at 12:01 logs in full and resets the time.
            if ((DateTime.UtcNow - LogTimeExceptionStackTrace[from]).TotalHours > 2)
            {
                //Log the full exception only if 2 hours passed.
                MyLogger.Error(exception, "Error in StoredProcedureRunner." + from + " " + exception.Message);
                LogTimeExceptionStackTrace[from] = DateTime.UtcNow;
            }
            else
            {
                MyLogger.Error("Error in StoredProcedureRunner." + from + " " + exception.Message);
            }
        }
	}
}
