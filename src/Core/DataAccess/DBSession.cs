using System.Configuration;
using System.Data.Common;
using Npgsql;
using TrackIt.Core.Credential;

namespace TrackIt.Core.DataAccess
{
    /// <summary>
    /// A connection to the PostgreSQL database as one user, with a transaction open on it
    /// </summary>
    public class DBSession
    {
        /// <summary>
        /// The name of the connection string in the application's config; it names the server
        /// and the database, the user and password come from the credentials
        /// </summary>
        public const string ConnectionStringName = "DBSession";

        private readonly NpgsqlConnection _connection;

        private DBSession(NpgsqlConnection connection)
        {
            _connection = connection;
            CurrentTransaction = connection.BeginTransaction();
        }

        /// <summary>
        /// The open transaction, null once it is committed or rolled back
        /// </summary>
        public DbTransaction CurrentTransaction { get; private set; }

        /// <summary>
        /// Opens a connection as the user of the credentials and begins a transaction
        /// </summary>
        public static DBSession OpenNew(SecurityCredentials credentials)
        {
            var builder = new NpgsqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings[ConnectionStringName].ConnectionString);
            builder.Username = credentials.UserName;
            builder.Password = credentials.Password;

            var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            return new DBSession(connection);
        }

        /// <summary>
        /// Rolls back the open transaction
        /// </summary>
        public void RollbackTransaction()
        {
            DbTransaction transaction = CurrentTransaction;
            CurrentTransaction = null;
            transaction.Rollback();
        }

        /// <summary>
        /// Commits a transaction that is still open, then closes the connection
        /// </summary>
        public void Close()
        {
            try
            {
                if (CurrentTransaction != null)
                {
                    CurrentTransaction.Commit();
                    CurrentTransaction = null;
                }
            }
            finally
            {
                _connection.Close();
            }
        }
    }
}
