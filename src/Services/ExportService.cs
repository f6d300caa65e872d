/*
 * Declares an internal export service class with an empty constructor and no members.
 */
namespace SkywarnIlnLogger.Services
{
    internal class ExportService
    {
        public ExportService() : base()
        {
            
        }
    }
}
