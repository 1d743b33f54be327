/*
 * Holds one schedule day: a date, begin and end times, a WteCode, and pause times that stay null
 * when the payload sends null.
 */
using System;

namespace ZenviVik.Models.WteDto
{
    internal class WteScheduleDto
    {
        public DateTime Datum { get; set; }

        public TimeSpan Begintijdstip { get; set; }

        public TimeSpan Eindtijdstip { get; set; }

        public string WteCode { get; set; }

        public TimeSpan? PauzeBegintijdstip { get; set; }

        public TimeSpan? PauzeEindtijdstip { get; set; }
    }
}
