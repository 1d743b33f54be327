/*
 * Splits a 'name :: sub' string once in the constructor into Afdelingsnaam and Subafdeling, then
 * resolves AfdelingsId by name through an LLBLGen LINQ query. All properties are read-only
 * afterwards, and ToString shows the input next to the result.
 */
using System.Linq;
using NLog;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;
using ZenviVik.Extensions;
using SD.LLBLGen.Pro.LinqSupportClasses;

namespace ZenviVik.Helpers
{
    internal class AfdSubParam
    {
        public const string Separator = " :: ";
        private static readonly Logger MyLogger = LogManager.GetCurrentClassLogger();

        public AfdSubParam(string afdelingWithSubafdeling)
        {
            AfdelingWithSubafdeling = afdelingWithSubafdeling;
            // Null or empty input leaves Afdelingsnaam and Subafdeling null and AfdelingsId 0;
            // only the raw value is kept.
            if (string.IsNullOrEmpty(afdelingWithSubafdeling))
            {
                MyLogger.Warn("AfdSubParam empty parameter.");
                return;
            }

            // Splits into at most two parts, so 'A :: B :: C' gives 'A' and 'B :: C'; empty parts
            // are dropped, so ' :: B' makes 'B' the Afdelingsnaam.
            var arr = afdelingWithSubafdeling.Split(new[] { Separator }, 2,
                System.StringSplitOptions.RemoveEmptyEntries);
            Afdelingsnaam = arr.FirstOrDefault() ?? "";
            Subafdeling = arr.ElementAtOrDefault(1) ?? "";
            // FirstOrDefault yields 0 when no Afdeling has that name.
            AfdelingsId = new LinqMetaData().Afdeling
                .Where(x => x.Afdelingsnaam == Afdelingsnaam)
                .CacheResultset()
                .Select(x => x.AfdelingsId).FirstOrDefault();
            
            MyLogger.Trace($"{nameof(AfdSubParam)} {this}");
        }

        public int AfdelingsId { get; }

        public string Afdelingsnaam { get; }

        public string AfdelingWithSubafdeling { get; }

        public string Subafdeling { get; }

        public override string ToString()
        {
            // The id string is never empty, so 'A :: B' with id 7 prints 'A :: B => 7 :: B'.
            var arr = new [] {AfdelingsId.ToString(), Subafdeling}.Where(s => !string.IsNullOrEmpty(s));
            return AfdelingWithSubafdeling + " => " + string.Join(Separator, arr);
        }
    }
}
