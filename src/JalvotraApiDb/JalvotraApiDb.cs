/*
 * Infrastructure around the entities. It passes the connection string through to DbUtils, wraps
 * transactions, and declares EntityField descriptors for the columns that queries filter or sort
 * on. LinqMetaData returns a query source per entity, and the file also holds a typed view with
 * its row shape and a stored procedure caller. Field, view and procedure names are all built from
 * C# identifiers with nameof, so the identifier spelling is the name sent to the ORM or database.
 */
using System.Data;
using JalvotraApiDb.DaoClasses;
using JalvotraApiDb.EntityClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace JalvotraApiDb.DaoClasses
{
    public static class CommonDaoBase
    {
        /// <summary>
        /// Keeps no storage of its own. Reading and writing both go to DbUtils.ConnectionString, so
        /// a value set here applies to every user of DbUtils.
        /// </summary>
        public static string ActualConnectionString { get => DbUtils.ConnectionString; set => DbUtils.ConnectionString = value; }
    }
}

namespace JalvotraApiDb.HelperClasses
{
    public class Transaction : TransactionBase
    {
        /// <summary>
        /// Passes the isolation level and name straight to TransactionBase, which owns the
        /// transaction's behaviour.
        /// </summary>
        public Transaction(IsolationLevel isolationLevel, string name) : base(isolationLevel, name) { }
    }

    public static class AfdelingFields
    {
        /// <summary>
        /// Each nameof yields the static field's own name, for example "AfdelingsId". That name
        /// matches the property of the same name on the entity, and the EntityField constructor
        /// receives only that string.
        /// </summary>
        public static readonly EntityField AfdelingsId = new EntityField(nameof(AfdelingsId)), AfdelingsnummerX = new EntityField(nameof(AfdelingsnummerX));
    }

    public static class BusinessunitFields
    {
        public static readonly EntityField BusinessunitId = new EntityField(nameof(BusinessunitId));
    }

    public static class EditablePersoneelskwartierFields
    {
        public static readonly EntityField PersoneelskwartierId = new EntityField(nameof(PersoneelskwartierId));
    }

    public static class GeblokkeerdeDatumAfdelingFields
    {
        /// <summary>
        /// The field names repeat those in other Fields classes, and the EntityField gets only the
        /// name. The class a field is read from is therefore the only thing that tells which entity
        /// it belongs to.
        /// </summary>
        public static readonly EntityField AfdelingsId = new EntityField(nameof(AfdelingsId)), Datum = new EntityField(nameof(Datum));
    }

    public static class GeblokkeerdeDatumPersoneelFields
    {
        public static readonly EntityField PersoneelsId = new EntityField(nameof(PersoneelsId)), Datum = new EntityField(nameof(Datum));
    }

    public static class ImportkostenplaatsFields
    {
        public static readonly EntityField ImportkostenplaatsId = new EntityField(nameof(ImportkostenplaatsId));
    }

    public static class LijnFields
    {
        /// <summary>
        /// The field declaration continues onto the next line, so LijnPositie is part of the same
        /// static readonly set.
        /// </summary>
        public static readonly EntityField LijnId = new EntityField(nameof(LijnId)), AfdelingsId = new EntityField(nameof(AfdelingsId)),
            LijnPositie = new EntityField(nameof(LijnPositie));
    }

    public static class OrderlijnplanningFields
    {
        /// <summary>
        /// Six descriptors cover the planning columns that are filtered or sorted on.
        /// OrderlijnplanningId has none here.
        /// </summary>
        public static readonly EntityField OrderId = new EntityField(nameof(OrderId)), Datum = new EntityField(nameof(Datum)),
            LijnId = new EntityField(nameof(LijnId)), StarttijdId = new EntityField(nameof(StarttijdId)),
            EindtijdId = new EntityField(nameof(EindtijdId)), LijnstatusId = new EntityField(nameof(LijnstatusId));
    }

    public static class PersoneelsactiviteitFields
    {
        public static readonly EntityField PersoneelsactiviteitId = new EntityField(nameof(PersoneelsactiviteitId));
    }

    public static class PersoneelskwartierFields
    {
        /// <summary>
        /// Only LijnId has a descriptor for this entity.
        /// </summary>
        public static readonly EntityField LijnId = new EntityField(nameof(LijnId));
    }

    public static class SectorFields
    {
        public static readonly EntityField SectorId = new EntityField(nameof(SectorId));
    }
}

namespace JalvotraApiDb.Linq
{
    using SD.LLBLGen.Pro.LinqSupportClasses;

    /// <summary>
    /// Every property builds a new DataSource on each access and nothing is cached. WteInputManager
    /// creates a new LinqMetaData for each query.
    /// </summary>
    public class LinqMetaData
    {
        /// <summary>
        /// Queries over the ActiefPersoneel table mapped by ActiefPersoneelEntity.
        /// </summary>
        public DataSource<ActiefPersoneelEntity> ActiefPersoneel => new DataSource<ActiefPersoneelEntity>();
        public DataSource<AfdelingEntity> Afdeling => new DataSource<AfdelingEntity>();
        public DataSource<BusinessunitEntity> Businessunit => new DataSource<BusinessunitEntity>();
        public DataSource<EditableOrderlijnplanningEntity> EditableOrderlijnplanning => new DataSource<EditableOrderlijnplanningEntity>();
        public DataSource<EditablePersoneelskwartierEntity> EditablePersoneelskwartier => new DataSource<EditablePersoneelskwartierEntity>();
        public DataSource<EditablePersoneelsroosterEntity> EditablePersoneelsrooster => new DataSource<EditablePersoneelsroosterEntity>();
        public DataSource<GeblokkeerdeDatumAfdelingEntity> GeblokkeerdeDatumAfdeling => new DataSource<GeblokkeerdeDatumAfdelingEntity>();
        public DataSource<GeblokkeerdeDatumPersoneelEntity> GeblokkeerdeDatumPersoneel => new DataSource<GeblokkeerdeDatumPersoneelEntity>();
        public DataSource<HoofdactiviteitEntity> Hoofdactiviteit => new DataSource<HoofdactiviteitEntity>();
        public DataSource<ImportkostenplaatsEntity> Importkostenplaats => new DataSource<ImportkostenplaatsEntity>();
        public DataSource<KwartierEntity> Kwartier => new DataSource<KwartierEntity>();
        public DataSource<LijnEntity> Lijn => new DataSource<LijnEntity>();
        public DataSource<LijnstatusEntity> Lijnstatus => new DataSource<LijnstatusEntity>();
        public DataSource<OrderEntity> Order => new DataSource<OrderEntity>();
        public DataSource<OrderlijnplanningEntity> Orderlijnplanning => new DataSource<OrderlijnplanningEntity>();
        public DataSource<OrderWerkafdelingEntity> OrderWerkafdeling => new DataSource<OrderWerkafdelingEntity>();
        public DataSource<PersoneelEntity> Personeel => new DataSource<PersoneelEntity>();
        public DataSource<PersoneelsactiviteitEntity> Personeelsactiviteit => new DataSource<PersoneelsactiviteitEntity>();
        public DataSource<PersoneelskwartierEntity> Personeelskwartier => new DataSource<PersoneelskwartierEntity>();
        public DataSource<PersoneelsroosterEntity> Personeelsrooster => new DataSource<PersoneelsroosterEntity>();
        public DataSource<RequestLogEntity> RequestLog => new DataSource<RequestLogEntity>();
        public DataSource<SectorEntity> Sector => new DataSource<SectorEntity>();
    }
}

namespace JalvotraApiDb.TypedViewClasses
{
    /// <summary>
    /// Row shape for the view below. PersoneelsId is a string here, while the entities use int, so
    /// joining the two needs a conversion.
    /// </summary>
    public class CoNrwActieveMedewerkersResultRow
    {
        public string PersoneelsId { get; set; }
        public string Achternaam { get; set; }
        public string Voornaam { get; set; }
        public string OrgPlaats { get; set; }
        public decimal Contracttijd { get; set; }
        public string Regeling { get; set; }
        public decimal TotaalUren { get; set; }
    }

    public class CoNrwActieveMedewerkersResultTypedView : TypedViewBase<CoNrwActieveMedewerkersResultRow>
    {
        /// <summary>
        /// Hands the view name to the base class. The row type comes from the generic argument.
        /// </summary>
        public CoNrwActieveMedewerkersResultTypedView() : base("CoNrwActieveMedewerkersResult") { }
    }
}

namespace JalvotraApiDb.StoredProcedureCallerClasses
{
    public static class ActionProcedures
    {
        /// <summary>
        /// nameof makes the method name the procedure name, so renaming this method changes which
        /// procedure DbUtils runs. The int it returns is whatever DbUtils.ExecuteProcedure returns.
        /// </summary>
        public static int ExJalvotraActieveOrdersUpsert() => DbUtils.ExecuteProcedure(nameof(ExJalvotraActieveOrdersUpsert));
    }
}
