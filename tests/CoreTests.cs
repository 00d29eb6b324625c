/*
 * Tests DBSession directly against a live PostgreSQL database as the trackit user. A wrong
 * password is refused at OpenNew, and Close commits, so a second, separate connection sees the
 * inserted row. Scalar and CountFromSecondConnection are shared with JobTests and TestService.
 */
using System;
using Npgsql;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using Xunit;

namespace TrackIt.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// JobTests put this in the fake session so that RequiresDBSession actions connect as this
        /// user.
        /// </summary>
        internal static readonly SecurityCredentials User = new SecurityCredentials("trackit", "trackit");

        internal static object Scalar(DBSession session, string sql, string name)
        {
            // The cast to NpgsqlCommand makes AddWithValue available.
            using (var command = (NpgsqlCommand)session.CurrentTransaction.Connection.CreateCommand())
            {
                command.CommandText = sql;
                // A null name becomes an empty string, so @name is always bound even for SQL that
                // does not use it.
                command.Parameters.AddWithValue("name", name ?? "");
                return command.ExecuteScalar();
            }
        }

        internal static long CountFromSecondConnection(string name)
        {
            // A new session is its own connection, so it sees only committed rows.
            DBSession session = DBSession.OpenNew(User);
            try
            {
                return (long)Scalar(session, "select count(*) from items where name = @name", name);
            }
            finally
            {
                session.Close();
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var refused = Assert.Throws<PostgresException>(() => DBSession.OpenNew(new SecurityCredentials("trackit", "wrong")));
            // 28P01 is PostgreSQL's SQLSTATE for an invalid password.
            Assert.Equal("28P01", refused.SqlState);
        }

        /// <summary>
        /// JobTests runs the session as the user, and its rollback, through the controller
        /// </summary>
        [Fact]
        public void CloseCommitsTheTransaction()
        {
            string name = Guid.NewGuid().ToString();
            DBSession session = DBSession.OpenNew(User);
            Scalar(session, "insert into items (name) values (@name)", name);
            session.Close();
            // Close clears CurrentTransaction once it has committed.
            Assert.Null(session.CurrentTransaction);
            Assert.Equal(1, CountFromSecondConnection(name));
        }
    }
}
