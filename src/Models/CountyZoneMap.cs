/*
 * Declares an internal class that has no members.
 */
namespace SkywarnIlnLogger.Models
{
    internal class CountyZoneMap
    {
    }
}
