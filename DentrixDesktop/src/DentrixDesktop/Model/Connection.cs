namespace DentrixDesktop.Model
{
    public sealed class Connection
    {
        private static Connection connection;

        public string connectionString
        {
            get;
            set;
        }

        //making the constructors private to this class, it could be created only inside the class
        private Connection()
        {
        }

        /// <summary>
        /// Lazily made without locking, so two threads reading it at the same time could each
        /// create one.
        /// </summary>
        public static Connection GetConnection
        {
            get
            {
                if (connection == null)
                {
                    connection = new Connection();    
                }

                return connection;
            }
        }

    }
}
