/*
 * Keeps one lazily created shared instance holding a settable connection string, reached through
 * GetConnection.
 */
namespace DentrixDesktop.Model
{
    public sealed class Connection
    {

        private static Connection connection = null;
        public string connectionString { get; set; }
        private Connection() { }
        public static Connection GetConnection
        {
            get
            {
                // The first access creates the instance, and every later access returns that same
                // one.
                if (connection == null)
                {
                    connection = new Connection();
                }
                return connection;
            }
        }
    }
}
