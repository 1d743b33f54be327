/*
 * Reuses the activiteit, afdeling and datum fields of GetActiviteitenAfdelingInputModel unchanged
 * under its own type.
 */
namespace ZenviVik.Models
{
    internal class GetPauzeplannerInputModel : GetActiviteitenAfdelingInputModel
    {
    }
}
