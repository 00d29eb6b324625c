using System;
using Npgsql;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;
using Xunit;

namespace TrackIt.Tests
{
    public class CoreTests
    {
        internal static readonly SecurityCredentials User = new SecurityCredentials("trackit", "trackit");

        internal static object Scalar(DBSession session, string sql, string name = null)
        {
            using (var command = (NpgsqlCommand)session.CurrentTransaction.Connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("name", name ?? "");
                return command.ExecuteScalar();
            }
        }

        internal static long CountFromSecondConnection(string name)
        {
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
        public void SessionOpensAsTheUserAndRefusesAWrongPassword()
        {
            DBSession session = DBSession.OpenNew(User);
            Assert.Equal("trackit", Scalar(session, "select current_user"));
            session.Close();

            var refused = Assert.Throws<PostgresException>(() => DBSession.OpenNew(new SecurityCredentials("trackit", "wrong")));
            Assert.Equal("28P01", refused.SqlState);
        }

        [Fact]
        public void RollbackUndoesTheTransactionAndCloseCommitsIt()
        {
            string name = Guid.NewGuid().ToString();
            const string insert = "insert into items (name) values (@name)";

            DBSession session = DBSession.OpenNew(User);
            Scalar(session, insert, name);
            session.RollbackTransaction();
            Assert.Null(session.CurrentTransaction);
            session.Close();
            Assert.Equal(0, CountFromSecondConnection(name));

            session = DBSession.OpenNew(User);
            Scalar(session, insert, name);
            session.Close();
            Assert.Equal(1, CountFromSecondConnection(name));
        }

        [Fact]
        public void ValueUtilityRules()
        {
            Assert.True(ValueUtility.IsNotEmptyOrNullString("a"));
            Assert.False(ValueUtility.IsNotEmptyOrNullString(""));
            Assert.False(ValueUtility.IsNotEmptyOrNullString(null));

            ValueUtility.AssertNotNullObject("value", new object());
            Assert.Equal("value", Assert.Throws<ArgumentNullException>(() => ValueUtility.AssertNotNullObject("value", null)).ParamName);
        }
    }
}
