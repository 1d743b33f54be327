/*
 * Entity classes that map database tables, each class naming its table and key property through
 * the Table attribute. Every column property reads and writes through the base GetValue and
 * SetValue. Relation properties resolve the parent entity from the name of the foreign key
 * property. Collection properties find child rows by the name of the child's foreign key property.
 * Every entity derives from CommonEntityBase and so carries the two audit columns. The Editable
 * and ActiefPersoneel types inherit the columns of the class they derive from and add nothing or
 * only relations.
 */
using System;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.DaoClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace JalvotraApiDb.EntityClasses
{
    /// <summary>
    /// Shared base for all entities. The parameterless constructor serves new rows, and the other
    /// passes a primary key value on to EntityBase.
    /// </summary>
    public abstract class CommonEntityBase : EntityBase
    {
        protected CommonEntityBase() { }
        protected CommonEntityBase(object primaryKey) : base(primaryKey) { }
        /// <summary>
        /// These two audit columns are declared once here, so every entity in this file exposes
        /// them.
        /// </summary>
        public string BijgewerktDoorGebruiker { get => GetValue<string>(); set => SetValue(value); }
        public DateTime? DatumBijgewerkt { get => GetValue<DateTime?>(); set => SetValue(value); }
    }

    /// <summary>
    /// The second argument is produced by nameof, so renaming the key property also updates the key
    /// name in the attribute and the two cannot drift apart.
    /// </summary>
    [Table("Businessunit", nameof(BusinessunitId))]
    public class BusinessunitEntity : CommonEntityBase
    {
        public BusinessunitEntity() { }
        public BusinessunitEntity(int businessunitId) : base(businessunitId) { }
        public int BusinessunitId { get => GetValue<int>(); set => SetValue(value); }
        public string Businessunitnaam { get => GetValue<string>(); set => SetValue(value); }
        public bool IsActief { get => GetValue<bool>(); set => SetValue(value); }
    }

    [Table("Sector", nameof(SectorId))]
    public class SectorEntity : CommonEntityBase
    {
        public SectorEntity() { }
        public SectorEntity(int sectorId) : base(sectorId) { }
        public int SectorId { get => GetValue<int>(); set => SetValue(value); }
        public string Sectornaam { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// Nullable, so a sector may belong to no business unit; in that case Businessunit has no
        /// row to resolve.
        /// </summary>
        public int? BusinessunitId { get => GetValue<int?>(); set => SetValue(value); }
        public bool IsActief { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// The getter and setter both pass the foreign key property name. The relation therefore
        /// depends on BusinessunitId staying a property of this class.
        /// </summary>
        public BusinessunitEntity Businessunit { get => GetRelated<BusinessunitEntity>(nameof(BusinessunitId)); set => SetRelated(value, nameof(BusinessunitId)); }
    }

    [Table("Afdeling", nameof(AfdelingsId))]
    public class AfdelingEntity : CommonEntityBase
    {
        public AfdelingEntity() { }
        public AfdelingEntity(int afdelingsId) : base(afdelingsId) { }
        public int AfdelingsId { get => GetValue<int>(); set => SetValue(value); }
        public string Afdelingsnaam { get => GetValue<string>(); set => SetValue(value); }
        public string Kostenplaats { get => GetValue<string>(); set => SetValue(value); }
        public int? SectorId { get => GetValue<int?>(); set => SetValue(value); }
        public string AfdelingsnummerX { get => GetValue<string>(); set => SetValue(value); }
        public string AfdelingsnummerY { get => GetValue<string>(); set => SetValue(value); }
        public bool IsActief { get => GetValue<bool>(); set => SetValue(value); }
    }

    /// <summary>
    /// Staff record. It has two separate department links, and the Compas columns hold numbers that
    /// tie the person to records outside this database.
    /// </summary>
    [Table("Personeel", nameof(PersoneelsId))]
    public class PersoneelEntity : CommonEntityBase
    {
        public PersoneelEntity() { }
        public PersoneelEntity(int personeelsId) : base(personeelsId) { }
        public int PersoneelsId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// Nullable. WteInputManager skips staff whose value is null and sends the remaining values
        /// as the compasNr parameter to the schedule service.
        /// </summary>
        public int? CompasNr { get => GetValue<int?>(); set => SetValue(value); }
        public string Achternaam { get => GetValue<string>(); set => SetValue(value); }
        public string Voornaam { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// AfdelingsId and WerkafdelingsId both point at Afdeling. The two relation properties
        /// below differ only in which foreign key name they pass. WteInputManager matches a
        /// department against either one.
        /// </summary>
        public int? AfdelingsId { get => GetValue<int?>(); set => SetValue(value); }
        public int? WerkafdelingsId { get => GetValue<int?>(); set => SetValue(value); }
        public string Subafdeling { get => GetValue<string>(); set => SetValue(value); }
        public string Kenteken { get => GetValue<string>(); set => SetValue(value); }
        public string Chauffeur { get => GetValue<string>(); set => SetValue(value); }
        public bool IsActief { get => GetValue<bool>(); set => SetValue(value); }
        public decimal? CompasUrenWeek { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? CompasTotaalUren { get => GetValue<decimal?>(); set => SetValue(value); }
        public int? CompasAfdelingNummer { get => GetValue<int?>(); set => SetValue(value); }
        public string Regeling { get => GetValue<string>(); set => SetValue(value); }
        public DateTime? DatumAangemaakt { get => GetValue<DateTime?>(); set => SetValue(value); }
        public AfdelingEntity Afdeling { get => GetRelated<AfdelingEntity>(nameof(AfdelingsId)); set => SetRelated(value, nameof(AfdelingsId)); }
        public AfdelingEntity Werkafdeling { get => GetRelated<AfdelingEntity>(nameof(WerkafdelingsId)); set => SetRelated(value, nameof(WerkafdelingsId)); }
    }

    /// <summary>
    /// Inherits every Personeel column but maps to its own table, still keyed on PersoneelsId.
    /// Constructors are not inherited, so only the implicit parameterless constructor exists here
    /// and the key constructor of PersoneelEntity cannot be called on this type.
    /// </summary>
    [Table("ActiefPersoneel", nameof(PersoneelsId))]
    public class ActiefPersoneelEntity : PersoneelEntity
    {
        /// <summary>
        /// nameof returns just "PersoneelsId", so the child rows are found through their
        /// PersoneelsId column. WteInputManager prefetches this collection, filtered to the
        /// requested dates, before reading it in GetRow.
        /// </summary>
        public PersoneelsroosterCollection Personeelsroosters => GetRelatedCollection<PersoneelsroosterCollection>(nameof(PersoneelsroosterEntity.PersoneelsId));
        public PersoneelskwartierCollection Personeelskwartieren => GetRelatedCollection<PersoneelskwartierCollection>(nameof(PersoneelskwartierEntity.PersoneelsId));
        /// <summary>
        /// Uses the same "PersoneelsId" string as the line above. The editable entity inherits that
        /// property from PersoneelskwartierEntity, so the name lines up.
        /// </summary>
        public EditablePersoneelskwartierCollection EditablePersoneelskwartieren => GetRelatedCollection<EditablePersoneelskwartierCollection>(nameof(PersoneelskwartierEntity.PersoneelsId));
    }

    /// <summary>
    /// Declares no constructors, so it can only be created empty through the protected
    /// parameterless base constructor.
    /// </summary>
    [Table("Personeelsrooster", nameof(PersoneelsroosterId))]
    public class PersoneelsroosterEntity : CommonEntityBase
    {
        public int PersoneelsroosterId { get => GetValue<int>(); set => SetValue(value); }
        public int? PersoneelsId { get => GetValue<int?>(); set => SetValue(value); }
        public DateTime? Datum { get => GetValue<DateTime?>(); set => SetValue(value); }
        /// <summary>
        /// StarttijdId and EindtijdId both reference Kwartier. GetRow reads the Begintijdstip of
        /// the start quarter and the Eindtijdstip of the end quarter to report the rostered span.
        /// </summary>
        public int? StarttijdId { get => GetValue<int?>(); set => SetValue(value); }
        public int? EindtijdId { get => GetValue<int?>(); set => SetValue(value); }
        public KwartierEntity KwartierStart { get => GetRelated<KwartierEntity>(nameof(StarttijdId)); set => SetRelated(value, nameof(StarttijdId)); }
        public KwartierEntity KwartierEind { get => GetRelated<KwartierEntity>(nameof(EindtijdId)); set => SetRelated(value, nameof(EindtijdId)); }
    }

    /// <summary>
    /// Adds no members and no Table attribute of its own. It exists as a separate type so
    /// LinqMetaData can offer it as its own query source.
    /// </summary>
    public class EditablePersoneelsroosterEntity : PersoneelsroosterEntity { }

    [Table("Kwartier", nameof(KwartierId))]
    public class KwartierEntity : CommonEntityBase
    {
        public int KwartierId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// Stored as strings, and GetRow outputs them unchanged, so their format reaches callers as
        /// the database holds it.
        /// </summary>
        public string Begintijdstip { get => GetValue<string>(); set => SetValue(value); }
        public string Eindtijdstip { get => GetValue<string>(); set => SetValue(value); }
    }

    [Table("Personeelskwartier", nameof(PersoneelskwartierId))]
    public class PersoneelskwartierEntity : CommonEntityBase
    {
        public int PersoneelskwartierId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// All four foreign keys are nullable, so any of the relation properties below can yield
        /// nothing. GetBoekingsPrioriteit guards its navigation with null-conditional access for
        /// that reason.
        /// </summary>
        public int? PersoneelsId { get => GetValue<int?>(); set => SetValue(value); }
        public DateTime? Datum { get => GetValue<DateTime?>(); set => SetValue(value); }
        public int? KwartierId { get => GetValue<int?>(); set => SetValue(value); }
        public int? PersoneelsactiviteitId { get => GetValue<int?>(); set => SetValue(value); }
        public int? LijnId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// Non-nullable, unlike most columns in this class.
        /// </summary>
        public bool IsOverwerk { get => GetValue<bool>(); set => SetValue(value); }
        public PersoneelEntity Personeel { get => GetRelated<PersoneelEntity>(nameof(PersoneelsId)); set => SetRelated(value, nameof(PersoneelsId)); }
        public KwartierEntity Kwartier { get => GetRelated<KwartierEntity>(nameof(KwartierId)); set => SetRelated(value, nameof(KwartierId)); }
        public PersoneelsactiviteitEntity Personeelsactiviteit { get => GetRelated<PersoneelsactiviteitEntity>(nameof(PersoneelsactiviteitId)); set => SetRelated(value, nameof(PersoneelsactiviteitId)); }
        public LijnEntity Lijn { get => GetRelated<LijnEntity>(nameof(LijnId)); set => SetRelated(value, nameof(LijnId)); }
    }

    /// <summary>
    /// Inherits every column and relation of PersoneelskwartierEntity. GetBoekingsPrioriteit is
    /// defined for this type only.
    /// </summary>
    public class EditablePersoneelskwartierEntity : PersoneelskwartierEntity { }

    [Table("Personeelsactiviteit", nameof(PersoneelsactiviteitId))]
    public class PersoneelsactiviteitEntity : CommonEntityBase
    {
        public PersoneelsactiviteitEntity() { }
        public PersoneelsactiviteitEntity(int personeelsactiviteitId) : base(personeelsactiviteitId) { }
        public int PersoneelsactiviteitId { get => GetValue<int>(); set => SetValue(value); }
        public string Naam { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// Links to Hoofdactiviteit. When it is null, GetBoekingsPrioriteit falls back to
        /// int.MaxValue.
        /// </summary>
        public int? HoofdactiviteitId { get => GetValue<int?>(); set => SetValue(value); }
        public int? ActiviteitnummerX { get => GetValue<int?>(); set => SetValue(value); }
        public int? ActiviteitnummerY { get => GetValue<int?>(); set => SetValue(value); }
        public int? ActiviteitnummerZ { get => GetValue<int?>(); set => SetValue(value); }
        public string WteCode { get => GetValue<string>(); set => SetValue(value); }
        public bool IsActief { get => GetValue<bool>(); set => SetValue(value); }
        public HoofdactiviteitEntity Hoofdactiviteit { get => GetRelated<HoofdactiviteitEntity>(nameof(HoofdactiviteitId)); set => SetRelated(value, nameof(HoofdactiviteitId)); }
    }

    [Table("Hoofdactiviteit", nameof(HoofdactiviteitId))]
    public class HoofdactiviteitEntity : CommonEntityBase
    {
        public int HoofdactiviteitId { get => GetValue<int>(); set => SetValue(value); }
        public string Naam { get => GetValue<string>(); set => SetValue(value); }
        public bool IsProductief { get => GetValue<bool>(); set => SetValue(value); }
        public bool IsPauze { get => GetValue<bool>(); set => SetValue(value); }
        public bool IsBeschikbaarheid { get => GetValue<bool>(); set => SetValue(value); }
        public bool IsRoostertijd { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// Non-nullable, so any quarter whose activity and main activity both resolve gets a real
        /// priority. Only a broken link leads to the int.MaxValue fallback.
        /// </summary>
        public int BoekingsPrioriteit { get => GetValue<int>(); set => SetValue(value); }
    }

    [Table("Lijn", nameof(LijnId))]
    public class LijnEntity : CommonEntityBase
    {
        public LijnEntity() { }
        public LijnEntity(int lijnId) : base(lijnId) { }
        public int LijnId { get => GetValue<int>(); set => SetValue(value); }
        public string Lijnnaam { get => GetValue<string>(); set => SetValue(value); }
        public int? LijnPositie { get => GetValue<int?>(); set => SetValue(value); }
        public int? AfdelingsId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// Child plannings are found through their LijnId column. OrderEntity reaches the same
        /// planning table through OrderId instead.
        /// </summary>
        public OrderlijnplanningCollection Orderlijnplanningen => GetRelatedCollection<OrderlijnplanningCollection>(nameof(OrderlijnplanningEntity.LijnId));
    }

    [Table("Order", nameof(OrderId))]
    public class OrderEntity : CommonEntityBase
    {
        public OrderEntity() { }
        public OrderEntity(int orderId) : base(orderId) { }
        public int OrderId { get => GetValue<int>(); set => SetValue(value); }
        public string Ordernummer { get => GetValue<string>(); set => SetValue(value); }
        public string Klant { get => GetValue<string>(); set => SetValue(value); }
        public string OmschrijvingExact { get => GetValue<string>(); set => SetValue(value); }
        public string Opmerkingen { get => GetValue<string>(); set => SetValue(value); }
        public string Actie { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// An int here, while Afdeling and Importkostenplaats store Kostenplaats as a string.
        /// Comparing them across entities needs a conversion.
        /// </summary>
        public int? Kostenplaats { get => GetValue<int?>(); set => SetValue(value); }
        public decimal? AantalArtikelen { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? UrenPerArtikel { get => GetValue<decimal?>(); set => SetValue(value); }
        public decimal? BenodigdeTijd { get => GetValue<decimal?>(); set => SetValue(value); }
        public DateTime? StartDatum { get => GetValue<DateTime?>(); set => SetValue(value); }
        public DateTime? EindDatum { get => GetValue<DateTime?>(); set => SetValue(value); }
        public string Status { get => GetValue<string>(); set => SetValue(value); }
        public int? AfdelingsId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// Both collections are found through each child's OrderId column.
        /// </summary>
        public OrderWerkafdelingCollection OrderWerkafdelingen => GetRelatedCollection<OrderWerkafdelingCollection>(nameof(OrderWerkafdelingEntity.OrderId));
        public OrderlijnplanningCollection Orderlijnplanningen => GetRelatedCollection<OrderlijnplanningCollection>(nameof(OrderlijnplanningEntity.OrderId));
    }

    [Table("OrderWerkafdeling", nameof(OrderWerkafdelingId))]
    public class OrderWerkafdelingEntity : CommonEntityBase
    {
        public int OrderWerkafdelingId { get => GetValue<int>(); set => SetValue(value); }
        public int? OrderId { get => GetValue<int?>(); set => SetValue(value); }
        public int? AfdelingsId { get => GetValue<int?>(); set => SetValue(value); }
        public AfdelingEntity Afdeling { get => GetRelated<AfdelingEntity>(nameof(AfdelingsId)); set => SetRelated(value, nameof(AfdelingsId)); }
    }

    /// <summary>
    /// One planned slot: an order on a line on a date, between a start and end quarter, with a line
    /// status. Each of the five foreign keys has a relation property below.
    /// </summary>
    [Table("Orderlijnplanning", nameof(OrderlijnplanningId))]
    public class OrderlijnplanningEntity : CommonEntityBase
    {
        public int OrderlijnplanningId { get => GetValue<int>(); set => SetValue(value); }
        public int? OrderId { get => GetValue<int?>(); set => SetValue(value); }
        public DateTime? Datum { get => GetValue<DateTime?>(); set => SetValue(value); }
        public int? LijnId { get => GetValue<int?>(); set => SetValue(value); }
        public int? StarttijdId { get => GetValue<int?>(); set => SetValue(value); }
        public int? EindtijdId { get => GetValue<int?>(); set => SetValue(value); }
        public int? LijnstatusId { get => GetValue<int?>(); set => SetValue(value); }
        public OrderEntity Order { get => GetRelated<OrderEntity>(nameof(OrderId)); set => SetRelated(value, nameof(OrderId)); }
        public LijnEntity Lijn { get => GetRelated<LijnEntity>(nameof(LijnId)); set => SetRelated(value, nameof(LijnId)); }
        public LijnstatusEntity Lijnstatus { get => GetRelated<LijnstatusEntity>(nameof(LijnstatusId)); set => SetRelated(value, nameof(LijnstatusId)); }
        public KwartierEntity KwartierStart { get => GetRelated<KwartierEntity>(nameof(StarttijdId)); set => SetRelated(value, nameof(StarttijdId)); }
        public KwartierEntity KwartierEind { get => GetRelated<KwartierEntity>(nameof(EindtijdId)); set => SetRelated(value, nameof(EindtijdId)); }
    }

    /// <summary>
    /// Adds nothing, like the other Editable types, and is queried through its own LinqMetaData
    /// source.
    /// </summary>
    public class EditableOrderlijnplanningEntity : OrderlijnplanningEntity { }

    [Table("Lijnstatus", nameof(LijnstatusId))]
    public class LijnstatusEntity : CommonEntityBase
    {
        public int LijnstatusId { get => GetValue<int>(); set => SetValue(value); }
        public string Naam { get => GetValue<string>(); set => SetValue(value); }
        public bool IsStilstand { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// Nullable link from a line status to a staff activity.
        /// </summary>
        public int? PersoneelsactiviteitId { get => GetValue<int?>(); set => SetValue(value); }
        public PersoneelsactiviteitEntity Personeelsactiviteit { get => GetRelated<PersoneelsactiviteitEntity>(nameof(PersoneelsactiviteitId)); set => SetRelated(value, nameof(PersoneelsactiviteitId)); }
    }

    [Table("Importkostenplaats", nameof(ImportkostenplaatsId))]
    public class ImportkostenplaatsEntity : CommonEntityBase
    {
        public ImportkostenplaatsEntity() { }
        public ImportkostenplaatsEntity(int importkostenplaatsId) : base(importkostenplaatsId) { }
        public int ImportkostenplaatsId { get => GetValue<int>(); set => SetValue(value); }
        public string Kostenplaats { get => GetValue<string>(); set => SetValue(value); }
        public int? AfdelingsId { get => GetValue<int?>(); set => SetValue(value); }
        public AfdelingEntity Afdeling { get => GetRelated<AfdelingEntity>(nameof(AfdelingsId)); set => SetRelated(value, nameof(AfdelingsId)); }
    }

    [Table("GeblokkeerdeDatumAfdeling", nameof(GeblokkeerdeDatumAfdelingId))]
    public class GeblokkeerdeDatumAfdelingEntity : CommonEntityBase
    {
        public int GeblokkeerdeDatumAfdelingId { get => GetValue<int>(); set => SetValue(value); }
        public int? AfdelingsId { get => GetValue<int?>(); set => SetValue(value); }
        /// <summary>
        /// Non-nullable, unlike the nullable Datum columns of the roster, quarter and planning
        /// entities, so a blocked date always carries a value.
        /// </summary>
        public DateTime Datum { get => GetValue<DateTime>(); set => SetValue(value); }
    }

    [Table("GeblokkeerdeDatumPersoneel", nameof(GeblokkeerdeDatumPersoneelId))]
    public class GeblokkeerdeDatumPersoneelEntity : CommonEntityBase
    {
        public int GeblokkeerdeDatumPersoneelId { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// Non-nullable and without a relation property, so nothing here navigates to the Personeel
        /// row.
        /// </summary>
        public int PersoneelsId { get => GetValue<int>(); set => SetValue(value); }
        public DateTime Datum { get => GetValue<DateTime>(); set => SetValue(value); }
    }

    [Table("RequestLog", nameof(RequestLogId))]
    public class RequestLogEntity : CommonEntityBase
    {
        /// <summary>
        /// The only entity keyed by a Guid rather than an int. It has no relation properties, and
        /// Afdeling here is a plain string column.
        /// </summary>
        public Guid RequestLogId { get => GetValue<Guid>(); set => SetValue(value); }
        public DateTime TimeStamp { get => GetValue<DateTime>(); set => SetValue(value); }
        public string Method { get => GetValue<string>(); set => SetValue(value); }
        public string Url { get => GetValue<string>(); set => SetValue(value); }
        public string UserName { get => GetValue<string>(); set => SetValue(value); }
        public string Afdeling { get => GetValue<string>(); set => SetValue(value); }
        public string Payload { get => GetValue<string>(); set => SetValue(value); }
    }
}
