/*
 * Returns a staff quarter's booking priority from its main activity, or int.MaxValue when any link
 * is missing.
 */
using JalvotraApiDb.EntityClasses;

namespace ZenviVik.Extensions
{
    internal static class PersoneelskwartierExtensions
    {
        public static int GetBoekingsPrioriteit(this EditablePersoneelskwartierEntity entity)
        {
            return entity.Personeelsactiviteit?.Hoofdactiviteit?.BoekingsPrioriteit ?? int.MaxValue;
        }
    }
}
