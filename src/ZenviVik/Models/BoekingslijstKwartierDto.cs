/*
 * A flat booking row for one KwartierId, carrying the person's names and PersoneelsId, three
 * optional activity numbers, the order and CompasNr. BoekingslijstGroupDto copies every property
 * except KwartierId.
 */
using System;

namespace ZenviVik.Models
{
    internal class BoekingslijstKwartierDto
    {
        public string Achternaam { get; set; }

        public int? ActiviteitnummerX { get; set; }

        public int? ActiviteitnummerY { get; set; }

        public int? ActiviteitnummerZ { get; set; }

        public string ActiviteitOfLijnNaam { get; set; }

        public int? CompasNr { get; set; }

        public DateTime Datum { get; set; }

        public string OrderNummer { get; set; }

        public int PersoneelsId { get; set; }

        public string RoosterTijdOfOverwerk { get; set; }

        public string Voornaam { get; set; }

        public int KwartierId { get; set; }
    }
}
