/*
 * Builds a small HTML status page showing the service name, description, server version and the
 * database server and catalog this process connects to. DatabaseConnectionInfo collects both
 * values when constructed. The server is parsed from the data layer's actual connection string,
 * and the catalog is read from the SQL the query engine traces while running a count query. Both
 * fall back to an empty string when their pattern does not match.
 */
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.DaoClasses;
using JalvotraApiDb.EntityClasses;
using SD.LLBLGen.Pro.DQE.SqlServer;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using JalvotraApiDb;

namespace ZenviVik.BusinessLogic
{
    public class DatabaseConnectionChecker
    {
        public static string Get()
        {
            // Constructing this runs two count queries, so each page render costs database round
            // trips.
            var info = new DatabaseConnectionInfo();
            return $@"<html>
<head><title>{Program.ServiceName}</title></head>
<body style=""margin:0;"">
<p style=""background-color:#cde;border-bottom:1px solid #ccc;font-family:Georgia,serif;margin:0 auto 2rem;padding:2rem;text-align:center;"">
{Program.ServiceDescription}<br />
<em>v{NrwNancyModule.ServerVersion}</em>
</p>
<div style=""font-family:Georgia,serif;margin:1rem auto;width:24rem;"">
<p><b>Database Connection Information</b></p>
<table style=""width:100%;border-collapse:collapse;"">
<tr><td style=""border:1px solid #999;padding:0.5rem;"">Server</td><td style=""border:1px solid #999;padding:0.5rem;"">{info.Server}</td></tr>
<tr><td style=""border:1px solid #999;padding:0.5rem;"">Catalog</td><td style=""border:1px solid #999;padding:0.5rem;"">{info.Catalog}</td></tr>
</table>
</div>";
        }

        public class DatabaseConnectionInfo
        {
            public DatabaseConnectionInfo()
            {
                new KwartierCollection().GetDbCount();  // to fill up the `ActualConnectionString`
                Catalog = GetCatalog();
                Server = GetServer();
            }

            public string Catalog { get; }

            public string Server { get; }

            /// <summary>
            /// Captures the engine's verbose trace of one query in memory; the listener gets a
            /// fresh GUID name so exactly it can be removed again, and the previous trace level is
            /// restored afterwards.
            /// </summary>
            private static string GetCatalog()
            {
                using (Stream stream = new MemoryStream())
                {
                    TriggerStaticConstructorForDynamicQueryEngineBase();
                    var tempLevel = DynamicQueryEngineBase.Switch.Level;
                    DynamicQueryEngineBase.Switch.Level = TraceLevel.Verbose;
                    var traceListenerName = Guid.NewGuid().ToString();
                    Trace.Listeners.Add(new TextWriterTraceListener(stream, traceListenerName));
                    new KwartierCollection().GetDbCount();  // to fill up the `ActualConnectionString`
                    // Flushing before removal makes sure the traced SQL has reached the stream.
                    Trace.Flush();
                    Trace.Listeners.Remove(traceListenerName);
                    DynamicQueryEngineBase.Switch.Level = tempLevel;
                    stream.Position = 0;
                    var log = new StreamReader(stream).ReadToEnd();
                    // Takes the first bracketed or quoted name after " FROM " that is followed by
                    // a dot; for " FROM [Sales].[dbo].[Kwartier]" this yields "Sales".
                    var catalogMatch = Regex.Match(log, @" FROM [\[""]([^\]""]+)[\]""]\.");
                    return catalogMatch.Success ? catalogMatch.Groups[1].ToString() : "";
                }
            }

            private static string GetServer()
            {
                // Matches "server=" or "data source=" in any case up to the next semicolon, so
                // "Data Source=db01;Initial Catalog=X" yields "db01"; a value with no following
                // semicolon does not match and gives "".
                var serverMatch = Regex.Match(CommonDaoBase.ActualConnectionString, "(?:server|data source)=([^;]+);", RegexOptions.IgnoreCase);
                return serverMatch.Success ? serverMatch.Groups[1].ToString() : "";
            }

            /// <summary>
            /// Reading a static member forces DynamicQueryEngine's static initialization to run
            /// before the trace switch level is read and changed.
            /// </summary>
            private static void TriggerStaticConstructorForDynamicQueryEngineBase()
            {
                var triggerStaticConstructor = DynamicQueryEngine.ArithAbortOn;
            }
        }
    }
}
