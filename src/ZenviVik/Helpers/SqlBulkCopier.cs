/*
 * Queues entities in memory, then SaveAsync enlists each one in the given transaction and saves it
 * in the order added, awaiting every save before the next; the queue is kept after saving.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace ZenviVik.Helpers
{
    internal class SqlBulkCopier<TEntity> where TEntity : EntityBase
    {
        private readonly List<TEntity> _entities = new List<TEntity>();

        public int Count => _entities.Count;

        public void Add(TEntity entity) => _entities.Add(entity);

        public void AddRange(IEnumerable<TEntity> entities) => _entities.AddRange(entities);

        public async Task SaveAsync(TransactionBase transaction)
        {
            foreach (var entity in _entities)
            {
                transaction.Add(entity);
                await entity.SaveAsync().ConfigureAwait(false);
            }
        }
    }
}
