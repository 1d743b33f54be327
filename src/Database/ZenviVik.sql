-- ZenviVik (Naar Rooster Werken) database, PostgreSQL 15. Column names are the entity property names.
CREATE TABLE "SchemaVersion" ("VersionNumber" int NOT NULL);
INSERT INTO "SchemaVersion" VALUES (20200202);

CREATE TABLE "Businessunit" (
  "BusinessunitId" serial PRIMARY KEY, "Businessunitnaam" text, "IsActief" boolean NOT NULL DEFAULT true,
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Sector" (
  "SectorId" serial PRIMARY KEY, "Sectornaam" text, "BusinessunitId" int REFERENCES "Businessunit",
  "IsActief" boolean NOT NULL DEFAULT true, "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Afdeling" (
  "AfdelingsId" serial PRIMARY KEY, "Afdelingsnaam" text, "Kostenplaats" text, "SectorId" int REFERENCES "Sector",
  "AfdelingsnummerX" text, "AfdelingsnummerY" text, "IsActief" boolean NOT NULL DEFAULT true,
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Personeel" (
  "PersoneelsId" serial PRIMARY KEY, "CompasNr" int, "Achternaam" text, "Voornaam" text,
  "AfdelingsId" int REFERENCES "Afdeling", "WerkafdelingsId" int REFERENCES "Afdeling", "Subafdeling" text,
  "Kenteken" text, "Chauffeur" text, "IsActief" boolean NOT NULL DEFAULT true, "CompasUrenWeek" numeric(9,2),
  "CompasTotaalUren" numeric(9,2), "CompasAfdelingNummer" int, "Regeling" text, "DatumAangemaakt" timestamp,
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE VIEW "ActiefPersoneel" AS SELECT * FROM "Personeel" WHERE "IsActief";

CREATE TABLE "Kwartier" (
  "KwartierId" int PRIMARY KEY, "Begintijdstip" varchar(5) NOT NULL, "Eindtijdstip" varchar(5) NOT NULL,
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Hoofdactiviteit" (
  "HoofdactiviteitId" serial PRIMARY KEY, "Naam" text NOT NULL, "IsProductief" boolean NOT NULL DEFAULT false,
  "IsPauze" boolean NOT NULL DEFAULT false, "IsBeschikbaarheid" boolean NOT NULL DEFAULT false,
  "IsRoostertijd" boolean NOT NULL DEFAULT false, "BoekingsPrioriteit" int NOT NULL DEFAULT 0,
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Personeelsactiviteit" (
  "PersoneelsactiviteitId" serial PRIMARY KEY, "Naam" text, "HoofdactiviteitId" int REFERENCES "Hoofdactiviteit",
  "ActiviteitnummerX" int, "ActiviteitnummerY" int, "ActiviteitnummerZ" int, "WteCode" text,
  "IsActief" boolean NOT NULL DEFAULT true, "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Lijn" (
  "LijnId" serial PRIMARY KEY, "Lijnnaam" text, "LijnPositie" int, "AfdelingsId" int REFERENCES "Afdeling",
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Lijnstatus" (
  "LijnstatusId" serial PRIMARY KEY, "Naam" text, "IsStilstand" boolean NOT NULL DEFAULT false,
  "PersoneelsactiviteitId" int REFERENCES "Personeelsactiviteit", "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Order" (
  "OrderId" serial PRIMARY KEY, "Ordernummer" text NOT NULL, "Klant" text, "OmschrijvingExact" text,
  "Opmerkingen" text, "Actie" text, "Kostenplaats" int, "AantalArtikelen" numeric(12,2), "UrenPerArtikel" numeric(12,2),
  "BenodigdeTijd" numeric(12,2), "StartDatum" date, "EindDatum" date, "Status" text,
  "AfdelingsId" int REFERENCES "Afdeling", "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "OrderWerkafdeling" (
  "OrderWerkafdelingId" serial PRIMARY KEY, "OrderId" int REFERENCES "Order", "AfdelingsId" int REFERENCES "Afdeling",
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Orderlijnplanning" (
  "OrderlijnplanningId" serial PRIMARY KEY, "OrderId" int REFERENCES "Order", "Datum" date,
  "LijnId" int REFERENCES "Lijn", "StarttijdId" int, "EindtijdId" int, "LijnstatusId" int REFERENCES "Lijnstatus",
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Personeelsrooster" (
  "PersoneelsroosterId" serial PRIMARY KEY, "PersoneelsId" int REFERENCES "Personeel", "Datum" date,
  "StarttijdId" int REFERENCES "Kwartier", "EindtijdId" int REFERENCES "Kwartier",
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Personeelskwartier" (
  "PersoneelskwartierId" serial PRIMARY KEY, "PersoneelsId" int REFERENCES "Personeel", "Datum" date,
  "KwartierId" int REFERENCES "Kwartier", "PersoneelsactiviteitId" int REFERENCES "Personeelsactiviteit",
  "LijnId" int REFERENCES "Lijn", "IsOverwerk" boolean NOT NULL DEFAULT false,
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "Importkostenplaats" (
  "ImportkostenplaatsId" serial PRIMARY KEY, "Kostenplaats" text, "AfdelingsId" int REFERENCES "Afdeling",
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "GeblokkeerdeDatumAfdeling" (
  "GeblokkeerdeDatumAfdelingId" serial PRIMARY KEY, "AfdelingsId" int REFERENCES "Afdeling", "Datum" date NOT NULL,
  "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "GeblokkeerdeDatumPersoneel" (
  "GeblokkeerdeDatumPersoneelId" serial PRIMARY KEY, "PersoneelsId" int NOT NULL REFERENCES "Personeel",
  "Datum" date NOT NULL, "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

CREATE TABLE "RequestLog" (
  "RequestLogId" uuid PRIMARY KEY, "TimeStamp" timestamp NOT NULL, "Method" text, "Url" text, "UserName" text,
  "Afdeling" text, "Payload" text, "DatumBijgewerkt" timestamp, "BijgewerktDoorGebruiker" text);

-- Quarters of the day: 1 = 00:00-00:15 ... 96 = 23:45-24:00.
INSERT INTO "Kwartier" ("KwartierId", "Begintijdstip", "Eindtijdstip")
SELECT i, to_char((i - 1) / 4, 'FM00') || ':' || to_char((i - 1) % 4 * 15, 'FM00'), to_char(i / 4, 'FM00') || ':' || to_char(i % 4 * 15, 'FM00')
FROM generate_series(1, 96) AS i;

-- A lower BoekingsPrioriteit wins a quarter from a higher one.
INSERT INTO "Hoofdactiviteit" ("Naam", "IsProductief", "IsPauze", "IsBeschikbaarheid", "IsRoostertijd", "BoekingsPrioriteit") VALUES
  ('Productief', true, false, false, true, 6),
  ('Beschikbaar', false, false, false, true, 5),
  ('Pauze', false, true, true, false, 4),
  ('Opleiding', false, false, true, true, 3),
  ('Verlof', false, false, true, false, 2),
  ('Ziekte', false, false, true, false, 1);

INSERT INTO "Personeelsactiviteit" ("Naam", "HoofdactiviteitId")
SELECT a.naam, h."HoofdactiviteitId" FROM (VALUES
  ('Productief', 'Productief'), ('Leegloop', 'Beschikbaar'), ('Stilstand storing', 'Beschikbaar'),
  ('Stilstand materiaal', 'Beschikbaar'), ('Lunchpauze', 'Pauze'), ('Opleiding', 'Opleiding'),
  ('Verlof', 'Verlof'), ('Roostervrij', 'Verlof'), ('Ziek', 'Ziekte')) AS a(naam, hoofd)
JOIN "Hoofdactiviteit" h ON h."Naam" = a.hoofd;

INSERT INTO "Lijnstatus" ("Naam", "IsStilstand", "PersoneelsactiviteitId") VALUES
  ('Actief', false, NULL),
  ('Storing', true, (SELECT "PersoneelsactiviteitId" FROM "Personeelsactiviteit" WHERE "Naam" = 'Stilstand storing')),
  ('Wacht op materiaal', true, (SELECT "PersoneelsactiviteitId" FROM "Personeelsactiviteit" WHERE "Naam" = 'Stilstand materiaal'));

-- Imports Exact's active orders ("ExActieveOrders") into "Order" by Ordernummer.
CREATE PROCEDURE "ExJalvotraActieveOrdersUpsert"() LANGUAGE plpgsql AS $$
BEGIN
  UPDATE "Order" o SET "Klant" = e."Klant", "OmschrijvingExact" = e."Omschrijving", "Kostenplaats" = e."Kostenplaats",
    "DatumBijgewerkt" = now(), "BijgewerktDoorGebruiker" = 'Exact'
  FROM "ExActieveOrders" e
  WHERE trim(o."Ordernummer") = trim(e."Ordernummer")
    AND (o."Klant", o."OmschrijvingExact", o."Kostenplaats") IS DISTINCT FROM (e."Klant", e."Omschrijving", e."Kostenplaats");
  INSERT INTO "Order" ("Ordernummer", "Klant", "OmschrijvingExact", "Kostenplaats", "Status", "AfdelingsId", "DatumBijgewerkt", "BijgewerktDoorGebruiker")
  SELECT trim(e."Ordernummer"), e."Klant", e."Omschrijving", e."Kostenplaats", 'Actief',
    (SELECT min(i."AfdelingsId") FROM "Importkostenplaats" i WHERE trim(i."Kostenplaats") = e."Kostenplaats"::text), now(), 'Exact'
  FROM "ExActieveOrders" e
  WHERE NOT EXISTS (SELECT 1 FROM "Order" o WHERE trim(o."Ordernummer") = trim(e."Ordernummer"));
END $$;
