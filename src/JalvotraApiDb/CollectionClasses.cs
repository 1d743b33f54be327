/*
 * Typed collection classes, one per entity, each deriving from EntityCollectionBase with its
 * entity as the element type so that callers get strongly typed lists. The entity classes use some
 * of them as the return type of GetRelatedCollection, for example the roster and quarter lists
 * under ActiefPersoneelEntity and the planning lists under LijnEntity and OrderEntity. Some
 * classes add a constructor that takes an existing sequence of entities, so results built in
 * memory can be wrapped in the typed collection.
 */
using System.Collections.Generic;
using JalvotraApiDb.EntityClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace JalvotraApiDb.CollectionClasses
{
    /// <summary>
    /// Declares no constructors, so only the implicit parameterless one exists and it cannot be
    /// built from an existing sequence.
    /// </summary>
    public class ActiefPersoneelCollection : EntityCollectionBase<ActiefPersoneelEntity> { }

    public class AfdelingCollection : EntityCollectionBase<AfdelingEntity> { }

    public class BusinessunitCollection : EntityCollectionBase<BusinessunitEntity> { }

    /// <summary>
    /// The parameterless constructor is written out because declaring the sequence constructor
    /// removes the implicit default one, and code that creates an empty collection would then stop
    /// compiling.
    /// </summary>
    public class EditableOrderlijnplanningCollection : EntityCollectionBase<EditableOrderlijnplanningEntity>
    {
        public EditableOrderlijnplanningCollection() { }
        /// <summary>
        /// Hands the sequence to the base constructor, which decides how the entities are stored.
        /// </summary>
        public EditableOrderlijnplanningCollection(IEnumerable<EditableOrderlijnplanningEntity> entities) : base(entities) { }
    }

    public class EditablePersoneelskwartierCollection : EntityCollectionBase<EditablePersoneelskwartierEntity>
    {
        public EditablePersoneelskwartierCollection() { }
        public EditablePersoneelskwartierCollection(IEnumerable<EditablePersoneelskwartierEntity> entities) : base(entities) { }
    }

    public class EditablePersoneelsroosterCollection : EntityCollectionBase<EditablePersoneelsroosterEntity> { }

    public class GeblokkeerdeDatumAfdelingCollection : EntityCollectionBase<GeblokkeerdeDatumAfdelingEntity> { }

    public class GeblokkeerdeDatumPersoneelCollection : EntityCollectionBase<GeblokkeerdeDatumPersoneelEntity> { }

    public class ImportkostenplaatsCollection : EntityCollectionBase<ImportkostenplaatsEntity> { }

    public class KwartierCollection : EntityCollectionBase<KwartierEntity> { }

    public class LijnCollection : EntityCollectionBase<LijnEntity>
    {
        public LijnCollection() { }
        public LijnCollection(IEnumerable<LijnEntity> entities) : base(entities) { }
    }

    public class OrderCollection : EntityCollectionBase<OrderEntity> { }

    public class OrderWerkafdelingCollection : EntityCollectionBase<OrderWerkafdelingEntity>
    {
        public OrderWerkafdelingCollection() { }
        public OrderWerkafdelingCollection(IEnumerable<OrderWerkafdelingEntity> entities) : base(entities) { }
    }

    public class OrderlijnplanningCollection : EntityCollectionBase<OrderlijnplanningEntity>
    {
        public OrderlijnplanningCollection() { }
        public OrderlijnplanningCollection(IEnumerable<OrderlijnplanningEntity> entities) : base(entities) { }
    }

    /// <summary>
    /// Same pair of constructors as the other collections that can be filled from a sequence.
    /// </summary>
    public class PersoneelCollection : EntityCollectionBase<PersoneelEntity>
    {
        public PersoneelCollection() { }
        public PersoneelCollection(IEnumerable<PersoneelEntity> entities) : base(entities) { }
    }

    public class PersoneelsactiviteitCollection : EntityCollectionBase<PersoneelsactiviteitEntity> { }

    public class PersoneelskwartierCollection : EntityCollectionBase<PersoneelskwartierEntity> { }

    public class PersoneelsroosterCollection : EntityCollectionBase<PersoneelsroosterEntity> { }

    public class SectorCollection : EntityCollectionBase<SectorEntity> { }
}
