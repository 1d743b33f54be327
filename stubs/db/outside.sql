-- Stand-in tables for the outside systems: Compas's view of active employees and Exact's active orders.
CREATE TABLE "CoNrwActieveMedewerkersResult" (
  "PersoneelsId" varchar(10), "Achternaam" text, "Voornaam" text, "OrgPlaats" varchar(4),
  "Contracttijd" numeric(9,2), "Regeling" text, "TotaalUren" numeric(9,2));

CREATE TABLE "ExActieveOrders" (
  "Ordernummer" text NOT NULL, "Klant" text, "Omschrijving" text, "Kostenplaats" int);
