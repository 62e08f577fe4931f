/*
 * Abstracts getting the SQLite connection and reading the database's size in bytes.
 */
using SQLite;

namespace ManagerAPP.DataBaseHandler
{
    public interface ISQLite
    {
        SQLiteConnection GetConnection();
        ulong GetDatabaseSize();
    }
}
