/*
 * Declares an internal class whose only member is an empty parameterless constructor.
 */
namespace SkywarnIlnLogger.Utilities;

internal class JSONHelper
{
    public JSONHelper()
    {
    }
}
