/*
 * Forwards connection creation and sync or async initialization unchanged to DatabaseHelper.
 */
using System.Data.SQLite;
using System.Threading.Tasks;

namespace ZalnoRix.Data
{
    public static class DatabaseProvider
    {
        /// <summary>
        /// The caller owns and must dispose the returned connection, as the code in this document
        /// does with using blocks.
        /// </summary>
        public static SQLiteConnection GetConnection()
        {
            return DatabaseHelper.GetConnection();
        }

        public static void Initialize()
        {
            DatabaseHelper.Initialize();
        }

        public static Task InitializeAsync()
        {
            return DatabaseHelper.InitializeAsync();
        }
    }
}
