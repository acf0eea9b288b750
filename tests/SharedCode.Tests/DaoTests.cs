/*
 * Integration tests for the DAO layer, run against a live database reached through ODBC. xUnit
 * builds a new DaoTests for each test. The constructor resets the book table to two rows (1 Alpha,
 * 2 Beta) before every test, and Dispose resets the DefaultData statics after it. The helpers Dao,
 * Run and Count pass the provider and connection string explicitly, so they do not depend on
 * DefaultData. Only the tests of the parameterless GetDao and of DefaultControl set those statics.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Odbc;
using System.Data.OracleClient;
using System.Data.SqlClient;
using ELDELIA.DAO;
using Xunit;

// One database and the static DefaultData are shared: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELDELIA.DAO.Tests
{
    public class DaoTests : IDisposable
    {
        // The database and user that .ci/run and the README create.
        const string ConnStr = "Driver={MariaDB Unicode};Server=localhost;Database=eldelia;Uid=eldelia;Pwd=eldelia;";

        /// <summary>
        /// Dropping the table first means rows left by an earlier failed test cannot make these
        /// inserts fail on the primary key.
        /// </summary>
        public DaoTests()
        {
            Run("DROP TABLE IF EXISTS book");
            Run("CREATE TABLE book (id INT PRIMARY KEY, title VARCHAR(100))");
            Run("INSERT INTO book VALUES (1, 'Alpha'), (2, 'Beta')");
        }

        /// <summary>
        /// Dispose restores Sql with an empty string, so a test that changes DefaultData does not
        /// have to undo the change itself.
        /// </summary>
        public void Dispose()
        {
            DefaultData.DAOType = ProviderType.Sql;
            DefaultData.ConnectionString = "";
        }

        /// <summary>
        /// Callers must Close the returned DAO themselves after their last call on it.
        /// </summary>
        static ICommonDAO Dao(string sql, Hashtable parameters = null)
        {
            ICommonDAO dao = DataFactory.GetDao(ProviderType.Odbc, ConnStr);
            dao.CommandText = sql;
            dao.CommandParams = parameters;
            return dao;
        }

        static int Run(string sql, Hashtable parameters = null)
        {
            ICommonDAO dao = Dao(sql, parameters);
            int rows = dao.RunSql();
            dao.Close();
            return rows;
        }

        /// <summary>
        /// The where text is appended as it stands. Convert.ToInt64 accepts whichever numeric type
        /// the driver gives COUNT(*).
        /// </summary>
        static long Count(string where)
        {
            ICommonDAO dao = Dao("SELECT COUNT(*) FROM book WHERE " + where);
            long count = Convert.ToInt64(dao.GetScalar());
            dao.Close();
            return count;
        }

        /// <summary>
        /// Each case checks two ways of getting a DAO: the overload with explicit arguments and the
        /// parameterless one that reads DefaultData. It also checks that the connection string
        /// reaches the connection unchanged.
        /// </summary>
        [Theory]
        [InlineData(ProviderType.Sql, "Server=db;Database=books", typeof(SqlConnection))]
        [InlineData(ProviderType.Odbc, ConnStr, typeof(OdbcConnection))]
        [InlineData(ProviderType.Oracle, "Data Source=books", typeof(OracleConnection))]
        public void GetDaoGivesTheConnectionOfTheType(ProviderType type, string connStr, Type connection)
        {
            IDbConnection conn = DataFactory.GetDao(type, connStr).GetConnection();
            Assert.IsType(connection, conn);
            Assert.Equal(connStr, conn.ConnectionString);

            DefaultData.DAOType = type;
            DefaultData.ConnectionString = connStr;
            conn = DataFactory.GetDao().GetConnection();
            Assert.IsType(connection, conn);
            Assert.Equal(connStr, conn.ConnectionString);
        }

        [Fact]
        public void RunSqlWithParameterReturnsRowsAffected()
        {
            // A single ? takes the one value, whatever its key is called.
            Assert.Equal(1, Run("INSERT INTO book VALUES (3, ?)", new Hashtable { { "title", "Gamma" } }));
            Assert.Equal(1, Count("id = 3 AND title = 'Gamma'"));
            // ODBC binds by position: the values go in the sorted order of their keys.
            Assert.Equal(1, Run("INSERT INTO book VALUES (?, ?)", new Hashtable { { "1", 4 }, { "2", "Delta" } }));
            Assert.Equal(1, Count("id = 4 AND title = 'Delta'"));
        }

        [Fact]
        public void GetScalarReturnsFirstColumnOfFirstRow()
        {
            ICommonDAO dao = Dao("SELECT title FROM book WHERE id = ?", new Hashtable { { "id", 2 } });
            Assert.Equal("Beta", dao.GetScalar());
            dao.Close();
        }

        [Fact]
        public void GetDataReaderReadsRowsInOrder()
        {
            ICommonDAO dao = Dao("SELECT title FROM book ORDER BY id");
            using (IDataReader reader = dao.GetDataReader())
            {
                Assert.True(reader.Read());
                Assert.Equal("Alpha", reader.GetString(0));
                Assert.True(reader.Read());
                Assert.Equal("Beta", reader.GetString(0));
                Assert.False(reader.Read());
            }
            dao.Close();
        }

        [Fact]
        public void GetTableAndGetDataSetFillRowsAndName()
        {
            ICommonDAO dao = Dao("SELECT id, title FROM book ORDER BY id");
            // Both overloads of GetTable and GetDataSet run the same query. A given name becomes
            // the TableName, so the set can be indexed by that name. Rows keep the ORDER BY id
            // order, which puts Beta at index 1.
            Assert.Equal("Alpha", dao.GetTable().Rows[0]["title"]);
            DataTable named = dao.GetTable("books");
            Assert.Equal("books", named.TableName);
            Assert.Equal(2, named.Rows.Count);
            Assert.Equal(2, dao.GetDataSet().Tables[0].Rows.Count);
            DataSet ds = dao.GetDataSet("books");
            Assert.Equal("Beta", ds.Tables["books"].Rows[1]["title"]);
            dao.Close();
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 1)]
        public void TransactionRollsBackOrCommits(bool commit, long kept)
        {
            // Without a commit the insert is undone and the count for id 3 is 0; with a commit it
            // is 1. RunSql reports 1 while the transaction is still open, and Count runs on a new
            // connection after Close.
            ICommonDAO dao = Dao("INSERT INTO book VALUES (3, 'Gamma')");
            dao.BeginTrans();
            Assert.Equal(1, dao.RunSql());
            if (commit) dao.Commit(); else dao.Rollback();
            dao.Close();
            Assert.Equal(kept, Count("id = 3"));
        }

        [Fact]
        public void StoredProcedureRunsWithParameter()
        {
            // Dropping first lets the procedure be created again on every run. The call uses the
            // ODBC escape form, and IsProc is set before GetScalar runs it.
            Run("DROP PROCEDURE IF EXISTS book_title");
            Run("CREATE PROCEDURE book_title(IN book_id INT) SELECT title FROM book WHERE id = book_id");
            ICommonDAO dao = Dao("{call book_title(?)}", new Hashtable { { "book_id", 1 } });
            dao.IsProc = true;
            Assert.Equal("Alpha", dao.GetScalar());
            dao.Close();
        }

        /// <summary>
        /// Unlike the example's Book, this one has no Params and writes its values straight into
        /// the SQL, so implementing IEntity needs no Params member.
        /// </summary>
        class Book : IEntity
        {
            public int Id;
            public string Title;
            public string GetInsertStr() { return "INSERT INTO book VALUES (" + Id + ", '" + Title + "')"; }
            public string GetUpdateStr() { return "UPDATE book SET title = '" + Title + "' WHERE id = " + Id; }
            public string GetDeleteStr() { return "DELETE FROM book WHERE id = " + Id; }
            public string GetSelectAllStr() { return "SELECT id, title FROM book ORDER BY id"; }
            public string GetSelectPKStr(string PKValue) { return "SELECT id, title FROM book WHERE id = " + PKValue; }
        }

        class BookControl : DefaultControl { }

        [Fact]
        public void DefaultControlInsertsUpdatesDeletesAndLists()
        {
            // The control is given no connection of its own, so DefaultData is set before it runs.
            DefaultData.DAOType = ProviderType.Odbc;
            DefaultData.ConnectionString = ConnStr;
            BookControl control = new BookControl();
            Book book = new Book { Id = 3, Title = "Gamma" };
            Assert.Equal(1, control.Insert(book));
            book.Title = "Delta";
            Assert.Equal(1, control.Update(book));
            DataTable all = control.GetAll(book);
            // The two seeded rows plus Gamma make 3, and ORDER BY id puts id 3 last, at index 2.
            Assert.Equal(3, all.Rows.Count);
            Assert.Equal("Delta", all.Rows[2]["title"]);
            Assert.Equal(1, control.Delete(book));
            Assert.Equal(2, control.GetAll(book).Rows.Count);
        }

        [Fact]
        public void OpenAndCloseTwiceKeepTheirState()
        {
            ICommonDAO dao = Dao("SELECT COUNT(*) FROM book");
            // A second Open keeps the same command object and an open connection. A second Close
            // leaves the connection closed without throwing.
            dao.Open();
            IDbCommand cmd = dao.GetCommand();
            dao.Open();
            Assert.Same(cmd, dao.GetCommand());
            Assert.Equal(ConnectionState.Open, dao.GetConnection().State);
            dao.Close();
            dao.Close();
            Assert.Equal(ConnectionState.Closed, dao.GetConnection().State);
            // GetScalar still works after Close and counts the two seeded rows, so it opens the
            // connection itself when needed.
            Assert.Equal(2L, Convert.ToInt64(dao.GetScalar()));
            dao.Close();
        }

        [Fact]
        public void ReusedDaoBindsOnlyTheCurrentParameters()
        {
            // The second query has one ?. Getting Alpha shows the earlier title value is not bound
            // again alongside the new id.
            ICommonDAO dao = Dao("INSERT INTO book VALUES (3, ?)", new Hashtable { { "title", "Gamma" } });
            dao.RunSql();
            dao.CommandText = "SELECT title FROM book WHERE id = ?";
            dao.CommandParams = new Hashtable { { "id", 1 } };
            Assert.Equal("Alpha", dao.GetScalar());
            dao.Close();
        }

        [Fact]
        public void SqlErrorReachesTheCaller()
        {
            // A failing statement is not swallowed: the driver's OdbcException reaches the code
            // that called Run.
            Assert.Throws<OdbcException>(() => Run("SELECT * FROM no_such_table"));
        }
    }
}
