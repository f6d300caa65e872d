/*
 * Declares an internal class with only an empty public constructor.
 */
using Microsoft.Data.Sqlite;
using SkywarnIlnLogger.Models;

namespace SkywarnIlnLogger.Data;

internal class LogRepository
{
    public LogRepository()
    {
        
    }
}
