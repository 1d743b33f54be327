/*
 * Value copy of a BoekingslijstKwartierDto that takes every property except KwartierId. Because it
 * is a struct, the default value equality treats two copies as equal when their fields match. Two
 * rows that differ only in KwartierId therefore compare equal.
 */
using System;
using JalvotraApiDb.EntityClasses;

namespace ZenviVik.Models
{
    internal struct BoekingslijstGroupDto
    {
        /// <summary>
        /// A null dto throws on the first property read; nothing is validated.
        /// </summary>
        public BoekingslijstGroupDto(BoekingslijstKwartierDto dto)
        {
            Achternaam = dto.Achternaam;
            ActiviteitnummerX = dto.ActiviteitnummerX;
            ActiviteitnummerY = dto.ActiviteitnummerY;
            ActiviteitnummerZ = dto.ActiviteitnummerZ;
            ActiviteitOfLijnNaam = dto.ActiviteitOfLijnNaam;
            PersoneelsId = dto.PersoneelsId;
            Datum = dto.Datum;
            CompasNr = dto.CompasNr;
            OrderNummer = dto.OrderNummer;
            RoosterTijdOfOverwerk = dto.RoosterTijdOfOverwerk;
            Voornaam = dto.Voornaam;
        }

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
    }
}
