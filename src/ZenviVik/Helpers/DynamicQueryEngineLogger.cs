/*
 * Constructing one turns the query engine's trace switch to Verbose and joins the global Trace
 * listeners, so every Trace write in the process goes to NLog at Trace level.
 */
using System.Diagnostics;
using NLog;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace ZenviVik.Helpers
{
    internal class DynamicQueryEngineLogger : TraceListener
    {
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        public DynamicQueryEngineLogger()
        {
            DynamicQueryEngineBase.Switch.Level = TraceLevel.Verbose;
            Trace.Listeners.Add(this);
        }

        public override void Write(string message) => MyLogger.Trace(message);

        public override void WriteLine(string message) => MyLogger.Trace(message);
    }
}
