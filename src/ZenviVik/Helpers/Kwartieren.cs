/*
 * Turns HH:mm begin and end strings into an inclusive range of the day's quarter-hour numbers 1 to
 * 96, clamped to a roster's StarttijdId and EindtijdId when both are set, with (0, 0) for no
 * range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JalvotraApiDb.EntityClasses;

namespace ZenviVik.Helpers
{
    internal static class Kwartieren
    {
        /// <summary>
        /// Begin keys mark where a quarter starts: "00:00" is 1, "08:00" is 33, "23:45" is 96.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, int> BeginTijdstippen =
            Enumerable.Range(1, 96).ToDictionary(i => Tijdstip(i - 1), i => i);

        /// <summary>
        /// End keys mark where a quarter ends: "00:15" is 1, "09:00" is 36, "24:00" is 96.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, int> EindTijdstippen =
            Enumerable.Range(1, 96).ToDictionary(i => Tijdstip(i), i => i);

        public static bool LooksLikeTimePair(string begin, string eind)
        {
            return Regex.IsMatch(begin ?? "", @"^\d\d:\d\d$") && Regex.IsMatch(eind ?? "", @"^\d\d:\d\d$");
        }

        public static (int, int) GetKwartierRange(string begin, string eind, PersoneelsroosterEntity rooster)
        {
            if (!BeginTijdstippen.TryGetValue(begin, out var first) || !EindTijdstippen.TryGetValue(eind, out var last))
                return (0, 0);

            if (rooster?.StarttijdId != null && rooster.EindtijdId != null)
            {
                first = Math.Max(first, rooster.StarttijdId.Value);
                last = Math.Min(last, rooster.EindtijdId.Value);
            }

            // "08:00" to "09:00" gives (33, 36), or (34, 36) under a roster with StarttijdId 34; a
            // range clamped to nothing gives (0, 0).
            return first <= last ? (first, last) : (0, 0);
        }

        private static string Tijdstip(int kwartieren)
        {
            return $"{kwartieren / 4:00}:{kwartieren % 4 * 15:00}";
        }
    }
}
