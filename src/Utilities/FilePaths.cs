/*
 * Declares an internal class whose only member is an empty parameterless constructor.
 */
namespace SkywarnIlnLogger.Utilities;

internal class FilePaths
{
    public FilePaths()
    {
    }
}
